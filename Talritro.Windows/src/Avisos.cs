/*
 * The notices: a small stack of borderless windows at the bottom right of the screen, newest at
 * the bottom. The meeting question stays with its two answers until it is answered or withdrawn;
 * the others close by themselves after a few seconds. Callers decide whether a kind is switched
 * on in Notificacoes; every call may come from any thread and is shown on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>A pilha de avisos no canto da tela.</summary>
internal sealed class Avisos(Dispatcher despachante) : IAvisosDeReuniao
{
    static readonly TimeSpan Duracao = TimeSpan.FromSeconds(8);
    const double Largura = 320;
    const double Folga = 8;

    readonly List<Window> pilha = new();
    Window? pergunta;

    /// <summary>A resposta da pergunta: gravar a reunião ou agora não.</summary>
    internal Action<AcaoDoPainel>? AoResponder { get; set; }

    public void Perguntar(string app) => despachante.BeginInvoke(() =>
    {
        Fechar(pergunta);
        var (titulo, texto) = TextosDosAvisos.Pergunta(app);
        pergunta = Mostrar(titulo, texto, fechaSozinho: false,
            (TextosDaJanela.GravarReuniao, AcaoDoPainel.GravarReuniao), (TextosDaJanela.AgoraNao, AcaoDoPainel.AgoraNao));
    });

    public void Retirar() => despachante.BeginInvoke(() =>
    {
        Fechar(pergunta);
        pergunta = null;
    });

    public void AvisarGuardada(string app) => despachante.BeginInvoke(() =>
    {
        var (titulo, texto) = TextosDosAvisos.Guardada(app);
        Mostrar(titulo, texto, fechaSozinho: true);
    });

    public void AvisarGravando(string app) =>
        despachante.BeginInvoke(() => Mostrar(TextosDosAvisos.Gravando(app), null, fechaSozinho: true));

    /// <summary>O aviso do fim de um envio, com o título e o texto de TextosDosAvisos.Envio.</summary>
    internal void AvisarEnvio(TipoDeNotificacao tipo, string titulo, string texto) =>
        despachante.BeginInvoke(() => Mostrar(titulo, texto, fechaSozinho: true));

    /// <summary>Fecha todos, quando o app fecha.</summary>
    internal void Fechar()
    {
        foreach (var aviso in pilha.ToList())
            aviso.Close();
    }

    Window Mostrar(string titulo, string? texto, bool fechaSozinho, params (string Rotulo, AcaoDoPainel Acao)[] botoes)
    {
        var conteudo = new StackPanel();
        var cabeca = new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold };
        cabeca.SetResourceReference(FrameworkElement.StyleProperty, "Corpo");
        conteudo.Children.Add(cabeca);
        if (texto is not null)
        {
            var corpo = new TextBlock { Text = texto, Margin = new Thickness(0, 4, 0, 0) };
            corpo.SetResourceReference(FrameworkElement.StyleProperty, "Subtitulo");
            conteudo.Children.Add(corpo);
        }
        var janela = Bandeja.Flutuante(Largura, new Border { Padding = new Thickness(16, 12, 16, 12), Child = conteudo });
        janela.ShowActivated = false;
        foreach (var (rotulo, acao) in botoes)
        {
            var botao = new Button { Content = rotulo, Margin = new Thickness(0, 8, 0, 0) };
            botao.SetResourceReference(FrameworkElement.StyleProperty,
                acao == AcaoDoPainel.GravarReuniao ? "BotaoInteiro" : "BotaoSecundarioInteiro");
            botao.Click += (_, _) =>
            {
                Fechar(janela);
                AoResponder?.Invoke(acao);
            };
            conteudo.Children.Add(botao);
        }
        janela.Closed += (_, _) =>
        {
            pilha.Remove(janela);
            Arrumar();
        };
        pilha.Add(janela);
        janela.Show();
        Arrumar();
        if (fechaSozinho)
        {
            var relogio = new DispatcherTimer(Duracao, DispatcherPriority.Background, (origem, _) =>
            {
                ((DispatcherTimer)origem!).Stop();
                Fechar(janela);
            }, despachante);
            relogio.Start();
        }
        return janela;
    }

    void Fechar(Window? aviso)
    {
        if (aviso is not null && pilha.Contains(aviso))
            aviso.Close();
    }

    /// <summary>Empilha os avisos de baixo para cima, o mais novo embaixo.</summary>
    void Arrumar()
    {
        var area = SystemParameters.WorkArea;
        var fundo = area.Bottom - Folga;
        for (var i = pilha.Count - 1; i >= 0; i--)
        {
            var aviso = pilha[i];
            aviso.Left = area.Right - Largura - Folga;
            aviso.Top = fundo - aviso.ActualHeight;
            fundo = aviso.Top - Folga;
        }
    }
}
