/*
 * The jobs as the program joins them: the core built over the stand-in Portal, signed in through
 * the browser, recording with the test's capture, uploading, checking, and the meeting watch.
 */
using System.Net;
using Talritro.Base;

namespace Talritro.Base.Tests;

/// <summary>
/// Runs the core end to end. Most tests start PortalNoTeste, build a Nucleo over it and sign in
/// through PortalNoTeste.Entrar. They then record with Gravar, pushing frames through a
/// CapturaFalsa. Tests await Enviador.Terminar after recording so the upload has settled before
/// they check its result. One test replaces the network with a Manipulador at the production
/// Portal's address. The meeting tests call Vigia.Observar by hand with the list of apps, and
/// AvisosAnotados records which notices the watch asks for, in order.
/// </summary>
public class NucleoTestes
{
    /// <summary>
    /// Turns each notice call into one line of text, so a test can compare the whole sequence and
    /// its order at once.
    /// </summary>
    sealed class AvisosAnotados : IAvisosDeReuniao
    {
        public List<string> Feitos { get; } = new();
        public void Perguntar(string app) => Feitos.Add("Perguntar " + app);
        public void Retirar() => Feitos.Add("Retirar");
        public void AvisarGuardada(string app) => Feitos.Add("Guardada " + app);
        public void AvisarGravando(string app) => Feitos.Add("Gravando " + app);
    }

    /// <summary>
    /// Pushes two 300-byte frames between start and stop, so the recording has audio to encrypt and
    /// upload. The Gravando check makes the test fail at this point if the recorder refused to
    /// start, for example when nobody is signed in.
    /// </summary>
    static Gravacao Gravar(Nucleo nucleo, CapturaFalsa captura)
    {
        nucleo.Gravador.Gravar();
        Assert.True(nucleo.Gravador.Gravando);
        captura.Quadro(new byte[300]);
        captura.Quadro(new byte[300]);
        nucleo.Gravador.Parar();
        return nucleo.Gravador.Gravacoes[0];
    }

    /// <summary>
    /// Asks the Portal directly with a new ClienteDoPortal and the account's current access key, so
    /// the answer does not depend on what the core has recorded about the upload.
    /// </summary>
    static Task<PresencaNoPortal> NoPortal(PortalNoTeste portal, Nucleo nucleo, Guid id) =>
        nucleo.Conta.ComAcesso(acesso => new ClienteDoPortal(portal.Endereco, new HttpClient()).Consultar(id, acesso, default));

    /// <summary>
    /// Each case chooses which link PortalNoTeste follows on the authorization page. Cancelling
    /// must leave the account disconnected, with the Portal's refusal turned into the given message
    /// and no name. Authorizing must show the name that was passed to the Portal with --Nome.
    /// </summary>
    [Theory]
    [InlineData("autorizar", SituacaoDaTela.Conectada, null)]
    [InlineData("cancelar", SituacaoDaTela.Desconectada, "A autorização foi cancelada no Portal.")]
    public async Task AEntradaPeloNavegadorConectaOuDizPorQueNao(string resposta, SituacaoDaTela situacao, string? falha)
    {
        await using var portal = await PortalNoTeste.Iniciar("--Nome=Bruno Lima");
        portal.Resposta = resposta;
        using var nucleo = portal.Nucleo();

        await PortalNoTeste.Entrar(nucleo);

        var tela = EstadoDaTela.De(nucleo.Conta, nucleo.Gravador);
        Assert.Equal((situacao, falha), (tela.Situacao, tela.Falha));
        Assert.Equal(situacao == SituacaoDaTela.Conectada ? "Bruno Lima" : null, nucleo.Conta.Nome);
    }

    /// <summary>
    /// A stopped recording must be uploaded with no further call. The test checks the recording's
    /// status, checks that the Portal has it, and checks that the notice is raised exactly once.
    /// </summary>
    [Fact]
    public async Task AGravacaoParadaVaiSozinhaAoPortalEAvisa()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        var avisos = new List<string>();
        nucleo.AoAvisarEnvio = (tipo, titulo, texto) => avisos.Add(tipo + ": " + titulo + ": " + texto);
        await PortalNoTeste.Entrar(nucleo);

        var gravacao = Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();

        Assert.Equal(SituacaoDoEnvio.Enviada, Assert.Single(nucleo.Gravador.Gravacoes).Envio);
        Assert.Equal(PresencaNoPortal.Esta, await NoPortal(portal, nucleo, gravacao.Id));
        // In an M4A file, bytes 4 to 7 hold the type of the first box, "ftyp". This shows that
        // Abrir returns the decrypted audio and not the stored ciphertext.
        Assert.Equal("ftyp"u8.ToArray(), nucleo.Gravador.Abrir(gravacao)[4..8]);
        Assert.Equal(["EnvioConcluido: Gravação enviada: " + Gravacao.Titulo(gravacao.Dados.Inicio) + " chegou ao Agents Hub."], avisos);
    }

    sealed class AssinaturaAceita : IConferenciaDaAssinatura
    {
        public bool Valida(string caminho) => true;
    }

    /// <summary>
    /// This test uses no PortalNoTeste. The Manipulador answers the token, update and installer
    /// paths at the production address. The sha field is the SHA-256 of "MSI!" and tamanho is its
    /// length, 4, so the download passes both checks. The update's versaoMinima, 2.0.0, is above
    /// the app's 1.0.0, so the update is required. Once it is ready, Gravar must leave the recorder
    /// idle, while EnvioParado stays null, showing that the upload queue is not what stops the
    /// recording.
    /// </summary>
    [Fact]
    public async Task NoPortalDeProducaoUmaAtualizacaoObrigatoriaProntaBloqueiaAGravacao()
    {
        var portal = AtualizacaoAutomatica.PortalDeProducao;
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("MSI!"u8));
        var rede = new Manipulador((pedido, _) => pedido.RequestUri!.AbsolutePath switch
        {
            "/api/auth/aplicativo/token" => (HttpStatusCode.OK, Jwt.Sessao("pessoa-7")),
            "/api/atualizacao" => (HttpStatusCode.OK, "{\"app\":\"talritro\",\"sistema\":\"windows\",\"ativo\":true,\"versao\":\"2.0.0\"," +
                "\"url\":\"" + portal + "v/Talritro.msi\",\"sha256\":\"" + sha + "\",\"tamanho\":4,\"versaoMinima\":\"2.0.0\"}"),
            "/v/Talritro.msi" => (HttpStatusCode.OK, "MSI!"),
            _ => (HttpStatusCode.NotFound, "{}"),
        });
        var pasta = Pasta.Nova();
        // The saved preferences name the same user as the token's sub, pessoa-7, and the session
        // vault already holds the renewal "r0", so Iniciar can resume as connected.
        new Preferencias(Path.Combine(pasta, "preferencias.json")) { Nome = "Ana Souza", Portal = portal.AbsoluteUri, Usuario = "pessoa-7" };
        var sessao = new CofreNaMemoria { Valor = "r0" };
        // Only the vault named NomesDoCofre.Sessao gets the stored renewal. Any other name gets a
        // new, empty vault.
        using var nucleo = new Nucleo(portal, pasta, "1.0.0", "PC", new CapturaFalsa(),
            nome => nome == NomesDoCofre.Sessao ? sessao : new CofreNaMemoria(), new AssinaturaAceita(), _ => { }, new HttpClient(rede));

        await nucleo.Iniciar();
        await nucleo.Atualizacao!.Procurar();
        nucleo.Gravador.Gravar();

        Assert.True(nucleo.Conta.Conectada);
        Assert.Equal((EstadoDaAtualizacao.Pronta, true), (nucleo.Atualizacao.Estado, nucleo.Atualizacao.BloqueiaGravacao));
        Assert.False(nucleo.Gravador.Gravando);
        Assert.Null(nucleo.EnvioParado);
    }

    /// <summary>
    /// The first Gravar happens before sign-in and must not start a recording. After that,
    /// discarding a recording in progress and deleting an uploaded one must each leave the storage
    /// folder empty.
    /// </summary>
    [Fact]
    public async Task DescartarOuApagarNaoDeixaNada()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        nucleo.Gravador.Gravar();
        Assert.False(nucleo.Gravador.Gravando);
        await PortalNoTeste.Entrar(nucleo);

        nucleo.Gravador.Gravar();
        captura.Quadro(new byte[300]);
        nucleo.Gravador.Descartar();
        Assert.Empty(Directory.GetFiles(nucleo.Guarda.Pasta));
        var gravacao = Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();
        nucleo.Gravador.Apagar(gravacao.Id);

        Assert.Empty(nucleo.Gravador.Gravacoes);
        Assert.Empty(Directory.GetFiles(nucleo.Guarda.Pasta));
    }

    /// <summary>
    /// Sair hides the recordings but keeps their encrypted files, and Abrir throws until the same
    /// person signs in again. A second Nucleo built over the same Portal then resumes the stored
    /// session with no browser step and can decrypt the recording.
    /// </summary>
    [Fact]
    public async Task DepoisDeSairAsGravacoesFicamTrancadasAteAMesmaPessoaVoltar()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        await PortalNoTeste.Entrar(nucleo);
        var gravacao = Gravar(nucleo, captura);

        await nucleo.Conta.Sair();
        Assert.Empty(nucleo.Gravador.Gravacoes);
        Assert.True(nucleo.Guarda.TemCifradas);
        Assert.Throws<FalhaDeGravacao>(() => nucleo.Gravador.Abrir(gravacao));

        await PortalNoTeste.Entrar(nucleo);
        await nucleo.Enviador.Terminar();
        // O app aberto de novo retoma a sessão guardada.
        using var depois = portal.Nucleo(captura);
        await depois.Iniciar();

        Assert.True(depois.Conta.Conectada);
        // The project list that this Portal serves has four options, so 4 here shows that the
        // projects were loaded after the session was resumed.
        Assert.Equal(4, depois.Projetos.Opcoes.Count);
        Assert.Equal(gravacao.Id, Assert.Single(depois.Gravador.Gravacoes).Id);
        Assert.NotEmpty(depois.Gravador.Abrir(gravacao));
        // Um áudio cortado no meio de um bloco não abre pela metade.
        var audio = Path.Combine(depois.Guarda.Pasta, gravacao.Id + ".audio");
        // Removing the last 10 bytes cuts the last encrypted block short, and Abrir must throw
        // instead of returning part of the audio.
        File.WriteAllBytes(audio, File.ReadAllBytes(audio)[..^10]);
        Assert.Throws<FalhaDeGravacao>(() => depois.Gravador.Abrir(gravacao));
    }

    /// <summary>
    /// The Portal asks for version 9.0 and the core reports 1.0.0, so the recording stays waiting
    /// and counts in AguardandoEnvio. EnvioParado carries the reason.
    /// </summary>
    [Fact]
    public async Task AbaixoDaVersaoMinimaOEnvioPara()
    {
        await using var portal = await PortalNoTeste.Iniciar("--VersaoMinima=9.0");
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura, versao: "1.0.0");
        await PortalNoTeste.Entrar(nucleo);

        Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();

        Assert.Equal(SituacaoDoEnvio.Aguardando, Assert.Single(nucleo.Gravador.Gravacoes).Envio);
        Assert.Equal(1, nucleo.Gravador.AguardandoEnvio);
        Assert.StartsWith("O Portal pede a versão 9.0", nucleo.EnvioParado);
    }

    /// <summary>
    /// The Portal keeps recordings for 2 days. After 1 day the uploaded recording is still listed.
    /// After 2 days in all, Recarregar removes it and leaves no encrypted file.
    /// </summary>
    [Fact]
    public async Task AGravacaoEnviadaVenceNoPrazoDoPortal()
    {
        await using var portal = await PortalNoTeste.Iniciar("--DiasDeGuarda=2");
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        await PortalNoTeste.Entrar(nucleo);
        Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();

        portal.Agora = portal.Agora.AddDays(1);
        nucleo.Gravador.Recarregar();
        Assert.Single(nucleo.Gravador.Gravacoes);
        portal.Agora = portal.Agora.AddDays(1);
        nucleo.Gravador.Recarregar();

        Assert.Empty(nucleo.Gravador.Gravacoes);
        Assert.False(nucleo.Guarda.TemCifradas);
    }

    /// <summary>
    /// With a 10-byte limit the recorded file is larger than the Portal accepts, so it answers 413
    /// with its message. The list row shows the failure and allows a retry. TentarDeNovo sends the
    /// recording once more and it fails again, so the failure notice is counted 2 times.
    /// </summary>
    [Fact]
    public async Task OEnvioRecusadoVoltaAFilaQuandoAPessoaPede()
    {
        await using var portal = await PortalNoTeste.Iniciar("--TamanhoMaximo=10");
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        var avisos = new List<string>();
        nucleo.AoAvisarEnvio = (tipo, titulo, texto) => avisos.Add(tipo + ": " + texto);
        await PortalNoTeste.Entrar(nucleo);
        var gravacao = Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();
        var linha = EstadoDaTela.De(nucleo.Conta, nucleo.Gravador).Lista[0];
        Assert.Equal(("Falhou", "A gravação passa do tamanho que o Portal aceita.", true), (linha.Situacao, linha.Motivo, linha.PodeTentarDeNovo));

        nucleo.Enviador.TentarDeNovo(gravacao.Id);
        await nucleo.Enviador.Terminar();

        Assert.Equal(2, avisos.Count(a => a == "EnvioComFalha: A gravação passa do tamanho que o Portal aceita."));
    }

    [Fact]
    public async Task AConferenciaAchaAGravacaoPerdidaOuApagadaNoPortal()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        var captura = new CapturaFalsa();
        using var nucleo = portal.Nucleo(captura);
        await PortalNoTeste.Entrar(nucleo);
        var gravacao = Gravar(nucleo, captura);
        await nucleo.Enviador.Terminar();
        // O Portal perdeu a gravação: ela está anotada sob um id que ele não tem.
        var perdida = Guid.NewGuid();
        // Records the upload under a new id that the Portal has never seen, which looks to the
        // check like a recording the Portal lost.
        nucleo.Gravador.RegistrarEnvio(new EnvioDaGravacao(CodigoDoEnvio.enviada, null, perdida), gravacao.Id);

        await nucleo.Enviador.Conferir();
        Assert.Equal(SituacaoDoEnvio.ForaDoPortal, nucleo.Gravador.Gravacoes[0].Envio);
        // The new upload goes under the recorded id, perdida, which is why the Portal then has
        // that id and the recording's link points to it.
        nucleo.Enviador.EnviarDeNovo(gravacao.Id);
        await nucleo.Enviador.Terminar();
        Assert.Equal(PresencaNoPortal.Esta, await NoPortal(portal, nucleo, perdida));
        Assert.Equal(new Uri(portal.Endereco, "gravacoes/" + perdida), nucleo.Gravador.Gravacoes[0].NoPortal(portal.Endereco));

        // The Portal only marks the recording deleted, so the next check gets 410 and sets
        // ApagadaNoPortal instead of ForaDoPortal.
        await portal.ApagarNoPortal(perdida);
        await nucleo.Enviador.Conferir();

        Assert.Equal(SituacaoDoEnvio.ApagadaNoPortal, nucleo.Gravador.Gravacoes[0].Envio);
    }

    /// <summary>
    /// Without automatic mode, a meeting app only makes the watch ask. Agreeing starts the
    /// recording and withdraws the question. Another app appearing while Teams runs changes
    /// nothing. An empty list stops the recording, keeps it with Teams as its origin, and announces
    /// it as kept.
    /// </summary>
    [Fact]
    public async Task AVigiaPerguntaEGravaAReuniaoAteElaAcabar()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        using var nucleo = portal.Nucleo();
        var avisos = new AvisosAnotados();
        var vigia = new Vigia(nucleo.Gravador, nucleo.Preferencias, nucleo.Notificacoes, avisos);
        await PortalNoTeste.Entrar(nucleo);

        vigia.Observar(["Teams"]);
        Assert.Equal(("Teams", false), (vigia.Reuniao, nucleo.Gravador.Gravando));
        vigia.GravarReuniao();
        Assert.True(nucleo.Gravador.Gravando);
        vigia.Observar(["Teams", "navegador"]);
        vigia.Observar([]);

        Assert.False(nucleo.Gravador.Gravando);
        Assert.Equal("Teams", Assert.Single(nucleo.Gravador.Gravacoes).Origem);
        Assert.Equal(["Perguntar Teams", "Retirar", "Guardada Teams"], avisos.Feitos);
    }

    /// <summary>
    /// In automatic mode the watch starts recording as soon as Zoom uses the microphone, even
    /// though the start notice is switched off for automatic recordings. The only notice it asks
    /// for is the recording one, and it raises none when the meeting ends.
    /// </summary>
    [Fact]
    public async Task NoAutomaticoAVigiaGravaSozinhaEAvisaMesmoComOAvisoDesligado()
    {
        await using var portal = await PortalNoTeste.Iniciar();
        using var nucleo = portal.Nucleo();
        var avisos = new AvisosAnotados();
        var vigia = new Vigia(nucleo.Gravador, nucleo.Preferencias, nucleo.Notificacoes, avisos) { Automatico = true };
        nucleo.Notificacoes.Alternar(TipoDeNotificacao.GravacaoIniciada, automatico: false);
        nucleo.Notificacoes.Alternar(TipoDeNotificacao.GravacaoEncerrada, automatico: true);
        await PortalNoTeste.Entrar(nucleo);

        vigia.Observar(["Zoom"]);
        Assert.True(nucleo.Gravador.Gravando);
        vigia.Observar([]);

        Assert.False(nucleo.Gravador.Gravando);
        Assert.Equal("Zoom", Assert.Single(nucleo.Gravador.Gravacoes).Origem);
        Assert.Equal(["Gravando Zoom"], avisos.Feitos);
    }
}
