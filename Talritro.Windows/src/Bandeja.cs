/*
 * The tray icon, drawn from Orbita, present while the app runs. A click opens a small panel at the
 * screen's corner with PainelDaBandeja's items for the current state, one look for each
 * TipoDoItemDoPainel; each item sends its action (a pair also its second one) to the Controlador.
 * Aplicar redraws the open panel and the icon's tooltip at every change; the panel closes when it
 * loses the focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Talritro.Base;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace Talritro.Windows;

/// <summary>O ícone da bandeja e o seu painel.</summary>
internal sealed class Bandeja : IDisposable
{
    /// <summary>
    /// Panel width in device-independent units; Abrir also uses it to set the panel's left edge so
    /// the card ends 8 units short of the work area's right side.
    /// </summary>
    const double Largura = 280;

    readonly Controlador controlador;
    readonly NotifyIcon icone;
    readonly Window painel;
    readonly StackPanel itens = new();

    internal Bandeja(Controlador controlador)
    {
        this.controlador = controlador;
        // Flutuante's window sizes its height to its content, so the items placed in the stack
        // decide how tall the panel is.
        painel = Flutuante(Largura, new Border { Padding = new Thickness(12), Child = itens });
        // Hiding rather than closing keeps one window for every later open; only Dispose closes
        // it.
        painel.Deactivated += (_, _) => painel.Hide();
        icone = new NotifyIcon { Icon = Marca.IconeDaBandeja(), Text = TextosDaJanela.Produto, Visible = true };
        // Any mouse button on the icon opens the panel.
        icone.MouseClick += (_, _) => Abrir();
    }

    /// <summary>Redesenha o painel aberto e a dica do ícone.</summary>
    internal void Aplicar()
    {
        var estado = controlador.Estado();
        var dica = TextosDaJanela.Produto + " · " + estado.Texto;
        // The tooltip is kept to at most 127 characters: a 140-character text keeps only its first
        // 127.
        icone.Text = dica.Length < 128 ? dica : dica[..127];
        // A hidden panel is left alone here; Abrir rebuilds it from the current state when it is
        // next opened.
        if (painel.IsVisible)
            Montar();
    }

    void Abrir()
    {
        // Items are built before Show so that the height measured after showing belongs to the new
        // content.
        Montar();
        painel.Show();
        var area = SystemParameters.WorkArea;
        painel.Left = area.Right - Largura - 8;
        // ActualHeight is read after Show, once the window has been measured; with a work area
        // bottom of 1040 and a 300-unit panel, Top is 732.
        painel.Top = area.Bottom - painel.ActualHeight - 8;
        // Activating gives the panel focus, so a click elsewhere raises Deactivated and hides it.
        painel.Activate();
    }

    void Montar()
    {
        // Clearing first makes each rebuild replace the items instead of appending to them.
        itens.Children.Clear();
        foreach (var item in controlador.Painel())
            itens.Children.Add(Desenhar(item));
    }

    /// <summary>Um item do painel, com o jeito do seu tipo.</summary>
    FrameworkElement Desenhar(ItemDoPainel item)
    {
        switch (item.Tipo)
        {
            case TipoDoItemDoPainel.Situacao:
                var bolinha = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
                // The fill is looked up by resource key, so it follows the current resources; any
                // tone not listed falls back to SucessoVivo.
                bolinha.SetResourceReference(Shape.FillProperty, item.Tom switch
                {
                    TomDaSituacao.Gravando => "ErroVivo",
                    TomDaSituacao.Parado => "Acento",
                    TomDaSituacao.Enviando => "Suave",
                    _ => "SucessoVivo",
                });
                var situacao = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                situacao.Children.Add(bolinha);
                situacao.Children.Add(Texto(item.Texto, "Corpo", new Thickness(8, 0, 0, 0)));
                return situacao;
            case TipoDoItemDoPainel.Subtitulo:
                return Texto(item.Texto, "Subtitulo", new Thickness(0, 4, 0, 4));
            case TipoDoItemDoPainel.Botao:
                return Botao(item.Texto, item.Acao, "BotaoInteiro");
            case TipoDoItemDoPainel.BotaoSecundario:
                return Botao(item.Texto, item.Acao, "BotaoSecundarioInteiro");
            case TipoDoItemDoPainel.ParDeBotoes:
                var par = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
                par.Children.Add(Botao(item.Texto, item.Acao, "BotaoInteiro"));
                // The second button takes its text from Valor, empty when null, and runs
                // AcaoSecundaria instead of Acao.
                par.Children.Add(Botao(item.Valor ?? string.Empty, item.AcaoSecundaria, "BotaoSecundarioInteiro"));
                return par;
            case TipoDoItemDoPainel.Aviso:
                var aviso = Texto(item.Texto, "Corpo", new Thickness(0));
                // Set after the style, so the error brush replaces the style's text colour.
                aviso.SetResourceReference(TextBlock.ForegroundProperty, "Erro");
                var fundo = new Border { Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4), CornerRadius = new CornerRadius(6), Child = aviso };
                fundo.SetResourceReference(Border.BackgroundProperty, "ErroFundo");
                return fundo;
            case TipoDoItemDoPainel.Divisor:
                var divisor = new Rectangle { Height = 1, Margin = new Thickness(0, 8, 0, 8) };
                divisor.SetResourceReference(Shape.FillProperty, "Divisor");
                return divisor;
            default:
                // Linha and LinhaSecundaria: the text, its description below and its value at the
                // right, the whole line one button.
                var grade = new Grid();
                // The star column takes the leftover width for the texts, and the Auto column
                // sizes itself to the value at the right.
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var textos = new StackPanel();
                // Linha uses the body style; every other type reaching here, LinhaSecundaria
                // included, uses the subtitle style.
                textos.Children.Add(Texto(item.Texto, item.Tipo == TipoDoItemDoPainel.Linha ? "Corpo" : "Subtitulo", new Thickness(0)));
                if (item.Descricao is not null)
                    textos.Children.Add(Texto(item.Descricao, "Subtitulo", new Thickness(0, 2, 0, 0)));
                grade.Children.Add(textos);
                if (item.Valor is not null)
                {
                    var valor = Texto(item.Valor, "Subtitulo", new Thickness(8, 0, 0, 0));
                    Grid.SetColumn(valor, 1);
                    grade.Children.Add(valor);
                }
                // A transparent, borderless button with stretched content lets the grid span the
                // full width, so a click anywhere on the line counts.
                var linha = new Button
                {
                    Content = grade,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(4, 6, 4, 6),
                };
                linha.Click += (_, _) => Executar(item.Acao);
                return linha;
        }
    }

    static TextBlock Texto(string texto, string estilo, Thickness margem)
    {
        var bloco = new TextBlock { Text = texto, Margin = margem };
        bloco.SetResourceReference(FrameworkElement.StyleProperty, estilo);
        return bloco;
    }

    Button Botao(string texto, AcaoDoPainel acao, string estilo)
    {
        var botao = new Button { Content = texto, Margin = new Thickness(0, 4, 0, 0) };
        botao.SetResourceReference(FrameworkElement.StyleProperty, estilo);
        botao.Click += (_, _) => Executar(acao);
        return botao;
    }

    /// <summary>
    /// The panel hides before the action runs, so it is already gone when the action opens the main
    /// window or closes the app.
    /// </summary>
    void Executar(AcaoDoPainel acao)
    {
        painel.Hide();
        controlador.Executar(acao);
    }

    /// <summary>Uma janela sem borda, por cima das outras, com um cartão; a do painel e a de cada aviso.</summary>
    internal static Window Flutuante(double largura, Border cartao)
    {
        // The card style comes by resource key; with a null window background and transparency
        // allowed, only the card's own shape shows.
        cartao.SetResourceReference(FrameworkElement.StyleProperty, "Cartao");
        return new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = null,
            Topmost = true,
            ShowInTaskbar = false,
            Width = largura,
            SizeToContent = SizeToContent.Height,
            Content = cartao,
        };
    }

    public void Dispose()
    {
        icone.Visible = false;
        icone.Dispose();
        painel.Close();
    }
}
