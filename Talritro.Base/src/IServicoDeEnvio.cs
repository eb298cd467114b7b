namespace Talritro.Base;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>O envio das gravações ao portal.</summary>
public interface IServicoDeEnvio
{
    /// <summary>Manda a gravação.</summary>
    Task<RespostaDoEnvio> Enviar(GravacaoParaEnviar gravacao, byte[] audio, string acesso, CancellationToken cancelamento);
    /// <summary>Consulta como o portal vê a gravação.</summary>
    Task<PresencaNoPortal> Consultar(Guid id, string acesso, CancellationToken cancelamento);
}
