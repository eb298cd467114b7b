namespace Talritro.Base;

using System.Threading;
using System.Threading.Tasks;

/// <summary>A sessão da conta no portal.</summary>
public interface IServicoDoPortal
{
    //Troca o código pela sessão.
    Task<SessaoDoPortal> Trocar(string codigo, string verificador, string retorno, CancellationToken cancelamento);
    //Renova a sessão.
    Task<SessaoDoPortal> Renovar(string renovacao, CancellationToken cancelamento);
    //Encerra a sessão no portal.
    Task Sair(string acesso, CancellationToken cancelamento);
}
