/*
 * Shows one of two faces, a sign-in screen or a sectioned main view, and repaints every visible
 * value from the controller's state each time Aplicar runs. Buttons and switches hand their work
 * to the Controlador, and handlers that change a preference then call Mudou on it. The ajustando
 * flag keeps Aplicar's own writes to the switches from counting as a user toggle. Closing only
 * hides the window until FecharDeVez is called. Confirmations use an overlay inside the window,
 * and its buttons are rebuilt for each question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Talritro.Base;

namespace Talritro.Windows;


/// <summary>
/// A janela principal do app: as gravações, as preferências, os projetos, as notificações, a conta.
/// O que cada seção diz sai de <see cref="TextosDaJanela"/>.
/// </summary>
internal sealed partial class JanelaPrincipal : Window
{
    readonly Controlador controlador;
    /// <summary>
    /// Pairs each section with its sidebar radio button and its panel. MostrarSecao walks this map
    /// to show exactly one panel, and AoEscolherSecao finds the section by matching the sender
    /// against the button.
    /// </summary>
    readonly Dictionary<SecaoDaJanela, (RadioButton Item, FrameworkElement Painel)> secoes;
    /// <summary>
    /// Set only by FecharDeVez; while it is false, OnClosing cancels the close and hides the window
    /// instead.
    /// </summary>
    bool fechandoDeVez;
    /// <summary>
    /// Verdadeiro enquanto o código acende ou apaga uma caixinha, para que isso não conte como
    /// a pessoa escolhendo.
    /// </summary>
    bool ajustando;

    internal JanelaPrincipal(Controlador controlador)
    {
        this.controlador = controlador;
        InitializeComponent();
        // Built after InitializeComponent because the named controls exist only from then on; a
        // Checked event raised inside InitializeComponent still sees this field as null.
        secoes = new Dictionary<SecaoDaJanela, (RadioButton, FrameworkElement)>
        {
            [SecaoDaJanela.Gravacoes] = (ItemGravacoes, SecaoGravacoes),
            [SecaoDaJanela.Geral] = (ItemGeral, SecaoGeral),
            [SecaoDaJanela.Gravacao] = (ItemGravacao, SecaoGravacao),
            [SecaoDaJanela.Notificacoes] = (ItemNotificacoes, SecaoNotificacoes),
            [SecaoDaJanela.Sobre] = (ItemSobre, SecaoSobre),
            [SecaoDaJanela.Conta] = (ItemConta, SecaoConta)
        };
        AssinaturaDaEntrada.Content = Marca.Assinatura(24);
        AssinaturaDoSobre.Content = Marca.Assinatura(24);
        IconeDoCartao.Content = Marca.Icone(48);
        var versao = typeof(JanelaPrincipal).Assembly.GetName().Version;
        var informada = typeof(JanelaPrincipal).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
            ?.InformationalVersion;
        var termo = informada ?? versao?.ToString(3) ?? string.Empty;
        SobreVersao.Text = TextosDaJanela.Versao(termo);
        SobrePortal.Text = TextosDaJanela.PortalEmUso(controlador.Nucleo.Conta.Portal);
        ContaPortal.Text = controlador.Nucleo.Conta.Portal.Host;
        // The channel selector is built only here; Aplicar never rebuilds it.
        MontarSeletorDeCanal();
    }

    /// <summary>
    /// Abre direto numa seção.
    /// </summary>
    internal void Escolher(SecaoDaJanela secao)
    {
        // Setting IsChecked raises Checked, which already reaches MostrarSecao. The explicit call
        // covers a button that was already checked, where no event fires, so MostrarSecao may run
        // twice here.
        secoes[secao].Item.IsChecked = true;
        MostrarSecao(secao);
    }

    internal void FecharDeVez()
    {
        fechandoDeVez = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!fechandoDeVez)
        {
            e.Cancel = true;
            // Collapsing the overlay means a question still open when the window is hidden does
            // not come back when it is shown again.
            Confirmacao.Visibility = Visibility.Collapsed;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Reads the state once and sets every value outright rather than adding to it, so it can be
    /// called any number of times; the notification list and the recording list are replaced, not
    /// appended.
    /// </summary>
    internal void Aplicar()
    {
        var nucleo = controlador.Nucleo;
        var estado = controlador.Estado();
        // When the situation is Conectada the sectioned view shows and the sign-in screen hides; any
        // other situation shows the sign-in screen and drops any open confirmation.
        var conectada = estado.Situacao == SituacaoDaTela.Conectada;

        Entrada.Visibility = Visivel(!conectada);
        Janela.Visibility = Visivel(conectada);
        if (!conectada) Confirmacao.Visibility = Visibility.Collapsed;

        var (titulo, texto, acao) = TextosDaJanela.Entrada(estado.Situacao);
        EntradaTitulo.Text = titulo;
        EntradaTexto.Text = texto;
        EntradaBotao.Content = acao;
        // The entry button takes the secondary style only while Entrando; every other
        // situation gets the primary one.
        EntradaBotao.SetResourceReference(StyleProperty,
            estado.Situacao == SituacaoDaTela.Entrando
                ? "BotaoSecundarioInteiro" : "BotaoInteiro");
        // The warning on the sign-in screen appears only when the situation is Desconectada and there
        // is a failure.
        var avisoDaEntrada = estado.Situacao == SituacaoDaTela.Desconectada && estado.Falha != null;
        EntradaAviso.Visibility = Visivel(avisoDaEntrada);
        EntradaAvisoTexto.Text = avisoDaEntrada ? estado.Falha! : string.Empty;

        var (cartao, cartaoTexto) = TextosDaJanela.Rodape(estado.Situacao, estado.Nome);
        RodapeTitulo.Text = cartao;
        var letra = new Typeface(RodapeDescricao.FontFamily, RodapeDescricao.FontStyle,
            RodapeDescricao.FontWeight, RodapeDescricao.FontStretch);
        // PixelsPerDip is passed to FormattedText so the measured widths match the scale the text
        // is drawn at; QuebrarComoNoMac receives that width function and the lines it returns are
        // joined with newlines.
        var pontos = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // O texto do rodapé quebra na largura do rodapé, medido com a letra do próprio rodapé.
        RodapeDescricao.Text = string.Join('\n', TextosDaJanela.QuebrarComoNoMac(
            cartaoTexto ?? string.Empty, TextosDaJanela.LarguraDoRodape,
            linha => new FormattedText(linha, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, letra, RodapeDescricao.FontSize, Brushes.Black,
                    pontos).Width));
        Iniciais.Text = TextosDaJanela.Iniciais(cartao);
        Situacao.Text = estado.Texto;
        // Any tone not listed, including the default value, gets SucessoVivo.
        Bolinha.SetResourceReference(Shape.FillProperty, estado.Tom switch
        {
            TomDaSituacao.Gravando => "ErroVivo",
            TomDaSituacao.Parado => "Acento",
            TomDaSituacao.Enviando => "Suave",
            _ => "SucessoVivo"
        });
        Gravar.Content = estado.Acao;
        // As duas caixinhas do automático mostram a mesma preferência.
        ajustando = true;
        AutomaticoNasGravacoes.IsChecked = controlador.Vigia.Automatico;
        AutomaticoNaGravacao.IsChecked = controlador.Vigia.Automatico;
        CaixaAbrirComOWindows.IsChecked = controlador.Abertura.Ligada;
        // Cleared only after all three boxes are set, so AoAlternarAutomatico and
        // AoAlternarAbertura return early for all of them.
        ajustando = false;
        var explicacao = TextosDaJanela.Explicacao(controlador.Vigia.Automatico);
        ExplicacaoNasGravacoes.Text = explicacao;
        ExplicacaoNaGravacao.Text = explicacao;

        // The alert under the record card appears only in the sectioned view. Its settings button
        // appears only when the failure text is the microphone-permission message itself.
        var avisoDoGravar = conectada && estado.Falha != null;
        Alerta.Visibility = Visivel(avisoDoGravar);
        AlertaTexto.Text = avisoDoGravar ? estado.Falha! : string.Empty;
        AlertaConfiguracoes.Visibility = Visivel(avisoDoGravar && estado.Falha == TextosDaJanela.SemPermissaoDoMicrofone);

        ListaDeGravacoes.ItemsSource = estado.Lista;
        NenhumaGravacao.Visibility = Visivel(estado.Lista.Count == 0);
        AvisoAoOuvir.Visibility = Visivel(controlador.FalhaAoOuvir != null);
        AvisoAoOuvirTexto.Text = controlador.FalhaAoOuvir ?? string.Empty;

        var projetos = nucleo.Projetos;
        // The project button on the card shows only while recording; its label still follows
        // ProjetoAtual at all times.
        ProjetoDoCartao.Visibility = Visivel(nucleo.Gravador.Gravando);
        ProjetoDoCartao.Content = Projetos.Nome(nucleo.Gravador.ProjetoAtual);
        ProjetoPadrao.Content = Projetos.Nome(projetos.Padrao);
        ProjetoPadraoDescricao.Text = Projetos.Explicacao(conectada);
        AvisoDosProjetos.Visibility = Visivel(projetos.AvisoDaLista != null);
        AvisoDosProjetosTexto.Text = projetos.AvisoDaLista ?? string.Empty;

        var atualizacao = nucleo.Atualizacao;
        // A version title exists only when an update is present and its state is Pronta; with no
        // update, Obrigatoria is taken as false for the explanation.
        var novaVersao = atualizacao?.Estado == EstadoDaAtualizacao.Pronta ? atualizacao.VersaoPronta : null;
        var gravando = nucleo.Gravador.Gravando;
        VersaoNova.Visibility = Visivel(novaVersao != null && conectada);
        VersaoNovaTitulo.Text = novaVersao == null ? string.Empty : TextosDaAtualizacao.Pronta(novaVersao);
        VersaoNovaTexto.Text = TextosDaAtualizacao.Explicacao(gravando, atualizacao?.Obrigatoria ?? false);
        // The install button hides while recording, but the banner stays, so the text can explain
        // why installing waits.
        Instalar.Visibility = Visivel(!gravando);

        var (contaTitulo, contaDescricao, contaAcao) = TextosDaJanela.ContaNaSecao(estado.Situacao, estado.Nome);
        ContaTitulo.Text = contaTitulo;
        ContaDescricao.Text = contaDescricao;
        ContaBotao.Content = contaAcao;
        ContaAviso.Visibility = Visivel(nucleo.Conta.Falha != null);
        ContaAvisoTexto.Text = nucleo.Conta.Falha ?? string.Empty;

        // The notification list is rebuilt on every Aplicar, so it follows changes to the
        // automatic switch.
        MontarNotificacoes();
    }

    /// <summary>
    /// A seção Notificações, desenhada a cada mudança.
    /// Os tipos obrigatórios não se deixam desligar e levam o aviso na descrição.
    /// </summary>
    void MontarNotificacoes()
    {
        // Starts from an empty panel each time, so repeated calls never duplicate rows.
        ListaDeNotificacoes.Children.Clear();
        var automatico = controlador.Vigia.Automatico;
        foreach (var tipo in Notificacoes.Tipos)
        {
            // Both the required flag and the current on/off value depend on whether automatic
            // recording is on, so a type can be required only while it is on.
            var obrigatorio = Notificacoes.Obrigatorio(tipo, automatico);
            var descricao = Notificacoes.Descricao(tipo) + (obrigatorio
                ? " " + Notificacoes.MotivoDoObrigatorio
                : string.Empty);
            var caixa = new CheckBox
            {
                IsChecked = controlador.Notificacoes.Ligado(tipo, automatico),
                IsEnabled = !obrigatorio,
                Margin = new Thickness(16, 0, 0, 0)
            };
            caixa.SetResourceReference(StyleProperty, "Chave");
            // A click toggles the type and redraws the section at once, without waiting for
            // Aplicar; it reads Automatico at click time, not the value captured when the box was
            // built.
            caixa.Click += (_, _) =>
            {
                controlador.Notificacoes.Alternar(tipo, controlador.Vigia.Automatico);
                MontarNotificacoes();
            };
            ListaDeNotificacoes.Children.Add(Opcao(
                Notificacoes.Titulo(tipo), descricao, caixa));
        }
    }

    /// <summary>
    /// Builds a settings card: a star-width column holds the title above the description, and an
    /// auto-width column on the right holds the control.
    /// </summary>
    static Border Opcao(string titulo, string descricao, FrameworkElement controle)
    {
        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textos = new StackPanel();
        var bloco = new TextBlock { Text = titulo };
        bloco.SetResourceReference(StyleProperty, "Corpo");
        var linhas = new TextBlock { Text = descricao, Margin = new Thickness(0, 4, 0, 0) };
        linhas.SetResourceReference(StyleProperty, "Subtitulo");
        textos.Children.Add(bloco);
        textos.Children.Add(linhas);
        grade.Children.Add(textos);
        Grid.SetColumn(controle, 1);
        grade.Children.Add(controle);
        var corpo = new Border { Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 12, 16, 12), Child = grade };
        corpo.SetResourceReference(StyleProperty, "Cartao");
        return corpo;
    }

    /// <summary>
    /// Opening the Gravacao section asks the controller to refresh projects each time, including
    /// when it is reopened.
    /// </summary>
    void MostrarSecao(SecaoDaJanela escolhida)
    {
        foreach (var (secao, itens) in secoes)
        {
            itens.Painel.Visibility = Visivel(secao == escolhida);
        }
        if (escolhida == SecaoDaJanela.Gravacao) controlador.AtualizarProjetos();
    }

    /// <summary>
    /// Uma fila de opções, uma por canal, com o canal atual marcado.
    /// </summary>
    void MontarSeletorDeCanal()
    {
        foreach (var canal in Reproducao.Canais)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached, so
            // building the selector does not write the channel back to the controller.
            var botao = new RadioButton
            {
                Content = Reproducao.Texto(canal),
                GroupName = "Canal",
                IsChecked = canal == controlador.Canal
            };
            botao.SetResourceReference(StyleProperty, "OpcaoDoSeletor");
            // All buttons share the "Canal" group, so checking one clears the others, and only the
            // newly checked one sets the controller's channel.
            botao.Checked += (_, _) => controlador.Canal = canal;
            SeletorDeCanal.Children.Add(botao);
        }
    }

    /// <summary>
    /// A escolha do projeto, seja do padrão seja de uma gravação: um menu com as opções,
    /// aberto embaixo do botão.
    /// </summary>
    void EscolherProjeto(Button botao, ProjetoDoApp? escolhido, Action<ProjetoDoApp> escolher)
    {
        // A new menu is created on each click and opened below the button. The current project is
        // ticked by Equals, so passing null ticks nothing.
        var menu = new ContextMenu { PlacementTarget = botao, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var opcao in controlador.Nucleo.Projetos.Opcoes)
        {
            var caixa = new MenuItem { Header = Projetos.Nome(opcao), IsChecked = Equals(opcao, escolhido) };
            // The choice is applied first and Mudou is called afterwards, so the repaint sees the
            // new project.
            caixa.Click += (_, _) => { escolher(opcao); controlador.Mudou(); };
            menu.Items.Add(caixa);
        }
        menu.IsOpen = true;
    }

    void AoEscolherProjetoPadrao(object sender, RoutedEventArgs e)
    {
        var projetos = controlador.Nucleo.Projetos;
        EscolherProjeto((Button)sender, projetos.Padrao, projetos.Escolher);
    }

    void AoEscolherProjetoDoCartao(object sender, RoutedEventArgs e)
    {
        var gravador = controlador.Nucleo.Gravador;
        // The card's choice calls MudarProjeto with null as the row id, while a row in the list
        // passes its own Id.
        EscolherProjeto((Button)sender, gravador.ProjetoAtual,
            projeto => gravador.MudarProjeto(projeto, null));
    }

    void AoEscolherProjetoDaLinha(object sender, RoutedEventArgs e)
    {
        // The sender's DataContext is the list item behind that row's template; a sender without a
        // GravacaoNaTela is ignored.
        if (sender is Button botao && botao.DataContext is GravacaoNaTela linha)
        {
            EscolherProjeto(botao, linha.Projeto,
                projeto => controlador.Nucleo.Gravador.MudarProjeto(projeto, linha.Id));
        }
    }

    void AoOuvir(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GravacaoNaTela linha })
            controlador.Ouvir(linha.Id);
    }

    void AoAbrirNoPortal(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GravacaoNaTela linha })
            controlador.AbrirNoPortal(linha.Id);
    }

    void AoTentarDeNovo(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GravacaoNaTela linha })
            controlador.TentarDeNovo(linha.Id);
    }

    void AoEscolherSecao(object sender, RoutedEventArgs e)
    {
        if (secoes == null) return; // o item de início dispara uma vez antes dos painéis carregarem
        foreach (var (secao, itens) in secoes)
        {
            if (itens.Item == sender) MostrarSecao(secao);
        }
    }

    void AoEntrarOuCancelar(object sender, RoutedEventArgs e) => controlador.EntrarOuCancelar();

    void AoGravar(object sender, RoutedEventArgs e) => controlador.Alternar();

    /// <summary>
    /// A chave do automático, a mesma nas duas seções.
    /// </summary>
    void AoAlternarAutomatico(object sender, RoutedEventArgs e)
    {
        // Shared by both automatic switches. It flips the stored value instead of reading
        // IsChecked, so it relies on the boxes matching the value, which Aplicar restores.
        if (ajustando) return;
        controlador.Vigia.Automatico = !controlador.Vigia.Automatico;
        controlador.Mudou();
    }

    void AoAlternarAbertura(object sender, RoutedEventArgs e)
    {
        if (ajustando) return;
        // Reads the current startup setting and does the opposite, then asks for a repaint.
        if (controlador.Abertura.Ligada) controlador.Abertura.Desligar();
        else controlador.Abertura.Ligar();
        controlador.Mudou();
    }

    void AoAbrirConfiguracoesDoMicrofone(object sender, RoutedEventArgs e)
    {
        Controlador.AbrirConfiguracoesDoMicrofone();
    }

    void AoAbrirPortal(object sender, RoutedEventArgs e)
    {
        Controlador.Abrir(controlador.Nucleo.Conta.Portal.AbsoluteUri);
    }

    void AoInstalar(object sender, RoutedEventArgs e) => controlador.Instalar();

    void AoAcaoDaConta(object sender, RoutedEventArgs e)
    {
        // When Conectada, signing out asks first and offers keeping or deleting the local recordings;
        // in any other state the button acts like the sign-in button.
        if (controlador.Nucleo.Conta.Estado == EstadoDaConta.Conectada)
        {
            Confirmar(TextosDaJanela.ConfirmarSairTitulo,
                TextosDaJanela.ConfirmarSairMensagem,
                (TextosDaJanela.ConfirmarSairBotao, true, () => controlador.Sair(false)),
                (TextosDaJanela.ConfirmarSairApagando, false, () => controlador.Sair(true)));
            return;
        }
        controlador.EntrarOuCancelar();
    }

    void AoApagar(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GravacaoNaTela linha })
        {
            // Deleting goes through the overlay; the row's Id is captured now, so the action
            // deletes this row even if the list is repainted before the button is pressed.
            Confirmar(TextosDaJanela.ConfirmarApagarTitulo,
                TextosDaJanela.ConfirmarApagarMensagem(linha.Titulo),
                (TextosDaJanela.Apagar, true, () => controlador.Apagar(linha.Id)));
        }
    }

    void AoEnviarDeNovo(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GravacaoNaTela linha })
        {
            // Resending happens at once, without a confirmation, then asks for a repaint.
            controlador.Nucleo.Enviador.EnviarDeNovo(linha.Id);
            controlador.Mudou();
        }
    }

    /// <summary>
    /// Adds the caller's buttons in the order given, using the primary style where Principal is
    /// true, and always adds a Cancel that does nothing as the last button.
    /// </summary>
    void Confirmar(string titulo, string mensagem, params IReadOnlyList<(string Rotulo, bool Principal, Action Acao)> acoes)
    {
        ConfirmacaoTitulo.Text = titulo;
        ConfirmacaoTexto.Text = mensagem;
        ConfirmacaoBotoes.Children.Clear();
        foreach (var (rotulo, principal, acao) in acoes)
        {
            ConfirmacaoBotoes.Children.Add(
                BotaoDaConfirmacao(rotulo, principal ? "BotaoInteiro" : "BotaoSecundarioInteiro", acao));
        }
        ConfirmacaoBotoes.Children.Add(BotaoDaConfirmacao(
            TextosDaJanela.Cancelar, "BotaoSecundarioInteiro", () => { }));
        Confirmacao.Visibility = Visibility.Visible;
    }

    Button BotaoDaConfirmacao(string rotulo, string estilo, Action acao)
    {
        // The top margin comes from the panel's count when the button is created: zero for the
        // first, 8 for the rest. So each button must be added before the next one is made, as
        // Confirmar does.
        var botao = new Button
        {
            Content = rotulo,
            Margin = new Thickness(0, ConfirmacaoBotoes.Children.Count == 0 ? 0 : 8, 0, 0)
        };
        botao.SetResourceReference(StyleProperty, estilo);
        botao.Click += (_, _) =>
        {
            // The overlay is hidden before the action runs, so an action that opens another
            // confirmation leaves that new one visible.
            Confirmacao.Visibility = Visibility.Collapsed;
            acao();
        };
        return botao;
    }

    /// <summary>
    /// Uses Collapsed rather than Hidden, so a hidden element takes no room in the layout.
    /// </summary>
    static Visibility Visivel(bool visivel) => visivel ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>As seções da janela.</summary>
enum SecaoDaJanela { Gravacoes, Geral, Gravacao, Notificacoes, Sobre, Conta }
