/*
 * Watches the meeting apps that use the microphone. Observar takes the names MicrofoneEmUso
 * reports, and each change becomes a TipoDeEventoDeReuniao event. When a meeting starts, the app
 * records by itself while Automatico is on, or asks and keeps the meeting waiting for an answer
 * (Reuniao) until GravarReuniao or AgoraNao. When the meeting ends, the recording it started stops.
 * Each notice is shown only while its switch in Notificacoes is on.
 */
namespace Talritro.Base;

/// <summary>A vigia das reuniões: pergunta ou grava sozinha, e para quando a reunião acaba.</summary>
public sealed class Vigia
{
    /// <summary>O nome da preferência da gravação automática.</summary>
    public const string Chave = "GravarAutomaticamente";

    private readonly Gravador gravador;
    private readonly IPreferenciasDoApp preferencias;
    private readonly Notificacoes notificacoes;
    private readonly IAvisosDeReuniao avisos;
    private IReadOnlyList<string> emUso = Array.Empty<string>();
    /// <summary>The app whose meeting this watch started recording.</summary>
    private string? gravando;
    private readonly object trava = new();

    public Vigia(Gravador gravador, IPreferenciasDoApp preferencias, Notificacoes notificacoes, IAvisosDeReuniao avisos)
    {
        this.gravador = gravador;
        this.preferencias = preferencias;
        this.notificacoes = notificacoes;
        this.avisos = avisos;
    }

    /// <summary>Se grava as reuniões sozinha. Começa desligada.</summary>
    public bool Automatico
    {
        get => preferencias.Ler(Chave) == true;
        set => preferencias.Gravar(Chave, value);
    }

    /// <summary>A reunião detectada que espera a resposta da pessoa.</summary>
    public string? Reuniao { get; private set; }

    /// <summary>Chamado quando a reunião esperando resposta muda.</summary>
    public Action? AoMudar { get; set; }

    /// <summary>Os apps de reunião usando o microfone agora; as mudanças viram eventos.</summary>
    public void Observar(IReadOnlyList<string> apps)
    {
        IReadOnlyList<string> antes;
        lock (trava)
        {
            antes = emUso;
            emUso = apps;
        }
        foreach (var app in antes.Except(apps))
            Receber(TipoDeEventoDeReuniao.Terminou, app);
        foreach (var app in apps.Except(antes))
            Receber(TipoDeEventoDeReuniao.Comecou, app);
    }

    public void Receber(TipoDeEventoDeReuniao evento, string app)
    {
        if (evento == TipoDeEventoDeReuniao.Comecou)
        {
            // A recording already running is left alone, and no question is asked over it.
            if (gravador.Gravando)
                return;
            if (Automatico)
            {
                Gravar(app);
                if (gravador.Gravando && notificacoes.Ligado(TipoDeNotificacao.GravacaoIniciada, true))
                    avisos.AvisarGravando(app);
                return;
            }
            Reuniao = app;
            if (notificacoes.Ligado(TipoDeNotificacao.ReuniaoDetectada, false))
                avisos.Perguntar(app);
        }
        else
        {
            if (Reuniao == app)
            {
                Reuniao = null;
                avisos.Retirar();
            }
            if (gravando == app)
            {
                gravando = null;
                if (gravador.Gravando)
                {
                    gravador.Parar();
                    if (notificacoes.Ligado(TipoDeNotificacao.GravacaoEncerrada, Automatico))
                        avisos.AvisarGuardada(app);
                }
            }
        }
        AoMudar?.Invoke();
    }

    /// <summary>Grava a reunião que espera resposta.</summary>
    public void GravarReuniao()
    {
        if (Reuniao is not { } app)
            return;
        Reuniao = null;
        avisos.Retirar();
        Gravar(app);
        AoMudar?.Invoke();
    }

    /// <summary>Deixa a reunião que espera resposta sem gravar.</summary>
    public void AgoraNao()
    {
        Reuniao = null;
        avisos.Retirar();
        AoMudar?.Invoke();
    }

    private void Gravar(string app)
    {
        gravador.Gravar(app);
        if (gravador.Gravando)
            gravando = app;
    }
}
