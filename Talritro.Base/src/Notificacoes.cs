/*
 * Gives each notification type its settings-screen title and description, and its on/off state.
 * States are stored in `IPreferenciasDoApp` under the key "Aviso" plus the enum name. A type never
 * toggled counts as on. While automatic recording is on, the recording-started notice is forced on
 * and cannot be toggled.
 */
namespace Talritro.Base;

/// <summary>
/// Os tipos de aviso, com o título e a descrição que aparecem na tela de configurações, e a
/// preferência de cada um.
/// </summary>
public sealed class Notificacoes
{
    public const string MotivoDoObrigatorio = "Sempre ligado enquanto a gravação automática estiver ligada: ninguém é gravado sem aviso.";

    /// <summary>
    /// Listed in the enum's declaration order.
    /// </summary>
    public static IReadOnlyList<TipoDeNotificacao> Tipos { get; } = Enum.GetValues<TipoDeNotificacao>();

    private readonly IPreferenciasDoApp preferencias;

    public Notificacoes(IPreferenciasDoApp preferencias) => this.preferencias = preferencias;

    /// <summary>
    /// Any value not named falls to the last arm and gets the upload-failure text.
    /// </summary>
    public static string Titulo(TipoDeNotificacao tipo) => tipo switch
    {
        TipoDeNotificacao.ReuniaoDetectada => "Reunião detectada",
        TipoDeNotificacao.GravacaoIniciada => "Gravação iniciada",
        TipoDeNotificacao.GravacaoEncerrada => "Gravação encerrada",
        TipoDeNotificacao.EnvioConcluido => "Envio concluído",
        _ => "Envio com falha",
    };

    public static string Descricao(TipoDeNotificacao tipo) => tipo switch
    {
        TipoDeNotificacao.ReuniaoDetectada => "Pergunta se deve gravar, quando a gravação automática está desligada.",
        TipoDeNotificacao.GravacaoIniciada => "Avisa quando o app começa a gravar uma reunião sozinho.",
        TipoDeNotificacao.GravacaoEncerrada => "Avisa quando a reunião termina e a gravação vai para o Agents Hub.",
        TipoDeNotificacao.EnvioConcluido => "Avisa quando uma gravação chega ao Agents Hub.",
        _ => "Avisa quando o Agents Hub recusa uma gravação.",
    };

    /// <summary>
    /// O aviso de gravação iniciada não pode ser desligado enquanto a gravação automática está ligada.
    /// </summary>
    public static bool Obrigatorio(TipoDeNotificacao tipo, bool automatico) => tipo == TipoDeNotificacao.GravacaoIniciada && automatico;

    public bool Ligado(TipoDeNotificacao tipo, bool automatico)
        => Obrigatorio(tipo, automatico) || this.preferencias.Ler(Chave(tipo)) != false;

    public void Alternar(TipoDeNotificacao tipo, bool automatico)
    {
        if (!Obrigatorio(tipo, automatico))
        {
            // Stores the opposite of the current state. While the type is mandatory nothing is
            // written, so the stored choice applies again once automatic recording is turned off.
            this.preferencias.Gravar(Chave(tipo), !this.Ligado(tipo, automatico));
        }
    }

    /// <summary>
    /// Example: `EnvioConcluido` is stored under "AvisoEnvioConcluido".
    /// </summary>
    private static string Chave(TipoDeNotificacao tipo) => "Aviso" + tipo;
}
