namespace Talritro.Base;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>A leitura dos projetos no portal.</summary>
public interface IServicoDeProjetos
{
    /// <summary>Os projetos da conta.</summary>
    Task<IReadOnlyList<ProjetoDoApp>> Projetos(string acesso, CancellationToken cancelamento);
}
