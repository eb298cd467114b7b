/*
 * Stands between the window, the tray panel and the core: every action the window and the panel
 * offer goes through here, and every change of the core comes back as one repaint on the UI
 * thread. It also holds what only the screen needs: the recording being played and its channel,
 * the player's failure, and the install that waits for a recording to stop.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>
/// O controlador do app: as ações da janela e do painel da bandeja, e o redesenho quando o
/// núcleo muda.
/// </summary>
internal sealed class Controlador
{
    readonly Dispatcher despachante;
    readonly Reprodutor reprodutor = new();
    /// <summary>Set once the app starts closing, so that nothing installs or closes twice.</summary>
    bool fechando;

    internal Controlador(Nucleo nucleo, Vigia vigia, Abertura abertura, Dispatcher despachante)
    {
        Nucleo = nucleo;
        Vigia = vigia;
        Abertura = abertura;
        this.despachante = despachante;
        // The core calls back on any thread; every repaint goes to the UI thread.
        nucleo.AoMudar = Mudou;
        vigia.AoMudar = Mudou;
        reprodutor.AoMudar = Mudou;
    }

    internal Nucleo Nucleo { get; }
    internal Vigia Vigia { get; }
    internal Abertura Abertura { get; }
    internal Notificacoes Notificacoes => Nucleo.Notificacoes;

    /// <summary>A janela, para as ações do painel que abrem uma seção.</summary>
    internal JanelaPrincipal? Janela { get; set; }

    /// <summary>Chamado no fio da tela a cada mudança: a janela e o painel se redesenham.</summary>
    internal Action? AoRedesenhar { get; set; }

    /// <summary>Chamado quando o app termina de fechar.</summary>
    internal Action? AoFechar { get; set; }

    /// <summary>O canal que o botão de ouvir toca.</summary>
    internal Canal Canal
    {
        get => reprodutor.Canal;
        set => reprodutor.Canal = value;
    }

    /// <summary>Por que a última gravação não tocou.</summary>
    internal string? FalhaAoOuvir => reprodutor.Falha;

    internal EstadoDaTela Estado() =>
        EstadoDaTela.De(Nucleo.Conta, Nucleo.Gravador, reprodutor.Tocando, Nucleo.Projetos.Opcoes.Count);

    /// <summary>Os itens do painel da bandeja para o estado de agora.</summary>
    internal IReadOnlyList<ItemDoPainel> Painel()
    {
        var gravador = Nucleo.Gravador;
        var atualizacao = Nucleo.Atualizacao;
        return PainelDaBandeja.Itens(Estado(), gravador.Gravando, gravador.Alerta, Vigia.Reuniao,
            atualizacao?.Estado == EstadoDaAtualizacao.Pronta ? atualizacao.VersaoPronta : null,
            Nucleo.EnvioParado, gravador.AguardandoEnvio, atualizacao?.EsperandoGravacao(gravador.Gravando) ?? false);
    }

    /// <summary>Pede o redesenho, no fio da tela; antes, instala a atualização que esperava.</summary>
    internal void Mudou() => despachante.BeginInvoke(() =>
    {
        if (!fechando && Nucleo.Atualizacao?.InstalarJa(Nucleo.Gravador.Gravando) == true)
            InstalarAgora();
        AoRedesenhar?.Invoke();
    });

    internal async void AtualizarProjetos()
    {
        await Nucleo.Projetos.Atualizar();
        Mudou();
    }

    internal void Ouvir(Guid id)
    {
        var gravacao = Nucleo.Gravador.Gravacoes.FirstOrDefault(g => g.Id == id);
        // A second press on the recording playing stops it.
        if (reprodutor.Tocando == id || gravacao is null)
            reprodutor.Parar();
        else
            reprodutor.Tocar(id, () => Nucleo.Gravador.Abrir(gravacao));
        Mudou();
    }

    internal void AbrirNoPortal(Guid id)
    {
        if (Nucleo.Gravador.Gravacoes.FirstOrDefault(g => g.Id == id)?.NoPortal(Nucleo.Conta.Portal) is { } endereco)
            Abrir(endereco.AbsoluteUri);
    }

    internal void TentarDeNovo(Guid id)
    {
        Nucleo.Enviador.TentarDeNovo(id);
        Mudou();
    }

    /// <summary>Entra pelo navegador; enquanto entra, cancela.</summary>
    internal void EntrarOuCancelar()
    {
        if (Nucleo.Conta.Estado == EstadoDaConta.Entrando)
            Nucleo.Conta.Cancelar();
        else
            Nucleo.Conta.Entrar();
    }

    /// <summary>Começa ou para a gravação.</summary>
    internal void Alternar()
    {
        if (Nucleo.Gravador.Gravando)
            Nucleo.Gravador.Parar();
        else
            Nucleo.Gravador.Gravar();
        Mudou();
    }

    /// <summary>Pede a atualização: instala já, ou quando a gravação acabar.</summary>
    internal void Instalar()
    {
        Nucleo.Atualizacao?.Pedir();
        Mudou();
    }

    /// <summary>
    /// Confere o instalador de novo, abre o msiexec com ele ainda travado e fecha o app.
    /// </summary>
    void InstalarAgora()
    {
        using var instalador = Nucleo.Atualizacao?.ConferidoParaInstalar();
        if (instalador is null)
            return;
        Process.Start(new ProcessStartInfo("msiexec", ["/i", instalador.Caminho, "/passive"]) { UseShellExecute = false });
        Fechar();
    }

    /// <summary>
    /// Sai da conta: para a gravação, apaga as gravações deste computador quando pedido (antes
    /// que a chave se vá) e sai no Portal.
    /// </summary>
    internal async void Sair(bool apagar)
    {
        reprodutor.Parar();
        Nucleo.Gravador.Parar();
        if (apagar)
            foreach (var gravacao in Nucleo.Gravador.Gravacoes)
                Nucleo.Gravador.Apagar(gravacao.Id);
        await Nucleo.Conta.Sair();
        Mudou();
    }

    internal void Apagar(Guid id)
    {
        if (reprodutor.Tocando == id)
            reprodutor.Parar();
        Nucleo.Gravador.Apagar(id);
    }

    /// <summary>O que cada item do painel da bandeja pede.</summary>
    internal void Executar(AcaoDoPainel acao)
    {
        switch (acao)
        {
            case AcaoDoPainel.Alternar: Alternar(); break;
            case AcaoDoPainel.Descartar: Nucleo.Gravador.Descartar(); break;
            case AcaoDoPainel.GravarReuniao: Vigia.GravarReuniao(); break;
            case AcaoDoPainel.AgoraNao: Vigia.AgoraNao(); break;
            case AcaoDoPainel.Instalar: Instalar(); break;
            case AcaoDoPainel.AbrirConfiguracoes: AbrirConfiguracoesDoMicrofone(); break;
            case AcaoDoPainel.EntrarOuCancelar: EntrarOuCancelar(); break;
            case AcaoDoPainel.AbrirConta: Mostrar(SecaoDaJanela.Conta); break;
            case AcaoDoPainel.AbrirGravacoes: Mostrar(SecaoDaJanela.Gravacoes); break;
            case AcaoDoPainel.AbrirPreferencias: Mostrar(SecaoDaJanela.Geral); break;
            case AcaoDoPainel.FecharOApp: Fechar(); break;
        }
    }

    /// <summary>Mostra a janela numa seção.</summary>
    internal void Mostrar(SecaoDaJanela secao)
    {
        if (Janela is null)
            return;
        Janela.Aplicar();
        Janela.Show();
        Janela.Activate();
        Janela.Escolher(secao);
    }

    /// <summary>
    /// Fecha o app: a gravação em curso para e fica guardada, a entrada em curso é cancelada e
    /// esperada, e só então o app termina.
    /// </summary>
    internal async void Fechar()
    {
        if (fechando)
            return;
        fechando = true;
        reprodutor.Parar();
        Nucleo.Gravador.Parar();
        Nucleo.Conta.Cancelar();
        await Nucleo.Conta.AguardarEntrada();
        Nucleo.Dispose();
        AoFechar?.Invoke();
    }

    internal static void AbrirConfiguracoesDoMicrofone() => Abrir("ms-settings:privacy-microphone");

    /// <summary>Abre um endereço no programa que o Windows escolhe para ele.</summary>
    internal static void Abrir(string endereco)
    {
        try { Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true })?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
