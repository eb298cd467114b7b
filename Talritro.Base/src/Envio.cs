/*
 * Models what the portal answered for an upload, and the recording data sent with it. The answers
 * without a message are shared single instances, while Recusada builds a new instance carrying the
 * portal's text.
 */
namespace Talritro.Base;

/// <summary>O que o Portal respondeu quando o pacote foi tentado até aqui.</summary>
public sealed class RespostaDoEnvio
{
    public static RespostaDoEnvio Recebida { get; } = new(TipoDeRespostaDoEnvio.Recebida, null);
    public static RespostaDoEnvio Apagada { get; } = new(TipoDeRespostaDoEnvio.Apagada, null);
    public static RespostaDoEnvio IdEmUso { get; } = new(TipoDeRespostaDoEnvio.IdEmUso, null);
    public static RespostaDoEnvio TenteDepois { get; } = new(TipoDeRespostaDoEnvio.TenteDepois, null);
    /// <summary>
    /// Only rejected uploads carry a message. On every shared instance above, Mensagem is null.
    /// </summary>
    public static RespostaDoEnvio Recusada(string mensagem) => new(TipoDeRespostaDoEnvio.Recusada, mensagem);

    private RespostaDoEnvio(TipoDeRespostaDoEnvio tipo, string? mensagem)
    {
        this.Tipo = tipo;
        this.Mensagem = mensagem;
    }

    public TipoDeRespostaDoEnvio Tipo { get; }

    public string? Mensagem { get; }

}

/// <summary>
/// Holds one recording to upload: its Guid, origin text, start and end times, and an optional
/// project. The constructor does not check that fim comes after inicio.
/// </summary>
public sealed class GravacaoParaEnviar(Guid id, string origem, DateTimeOffset inicio, DateTimeOffset fim, string? projeto = null)
{
    public string? Projeto { get; } = projeto;
    public Guid Id { get; } = id;
    public string Origem { get; } = origem;
    public DateTimeOffset Inicio { get; } = inicio;
    public DateTimeOffset Fim { get; } = fim;
}
