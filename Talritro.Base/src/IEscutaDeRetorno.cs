namespace Talritro.Base;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Escuta o retorno do navegador.</summary>
public interface IEscutaDeRetorno
{
    /// <summary>Começa a esperar. Devolve a porta da escuta.</summary>
    Task<int> Abrir(string estado, CancellationToken cancelamento);
    //Devolve o endereço do retorno.
    Task<Uri?> Esperar(CancellationToken cancelamento);
    //Fecha a escuta.
    void Fechar();
}
