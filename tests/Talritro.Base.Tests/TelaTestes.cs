/*
 * What the window and the browser show: the rows of the recordings list, the meeting apps named
 * from the microphone keys, and the callback page drawn from the brand tokens.
 */
using Talritro.Base;

namespace Talritro.Base.Tests;

public class TelaTestes
{
    static readonly Uri Portal = new("https://portal.test/");

    /// <summary>
    /// Each recording lasts one minute, which is why the row shows "01:00". The minuto value orders
    /// the starts, and the list shows them newest first, so minute 4 is row 0.
    /// </summary>
    static Guid Guardar(Guarda guarda, Cofre cofre, EnvioDaGravacao? envio, string? portal, int minuto)
    {
        var id = Guid.NewGuid();
        var inicio = new DateTimeOffset(2026, 12, 1, 10, minuto, 0, TimeSpan.Zero);
        guarda.Salvar(new DadosDaGravacao(id, "windows", inicio, inicio.AddMinutes(1), envio, portal), cofre);
        using var escrita = guarda.Escrita(id, cofre);
        // Only 100 bytes are written, but the row reports 144, so the size shown counts what is
        // stored rather than the raw bytes written.
        escrita.Acrescentar(new byte[100]);
        return id;
    }

    [Fact]
    public void CadaGravacaoViraUmaLinhaComAsAcoesDaSuaSituacao()
    {
        var cofre = new Cofre(new byte[32]);
        var guarda = new Guarda(Pasta.Nova());
        // The send's id is Guid.Empty, so the row's NoPortal link is built as the Portal address
        // plus "gravacoes/" plus that id.
        var enviada = Guardar(guarda, cofre, new EnvioDaGravacao(CodigoDoEnvio.enviada, null, Guid.Empty), Portal.AbsoluteUri, 4);
        Guardar(guarda, cofre, new EnvioDaGravacao(CodigoDoEnvio.falhou, "Grande demais."), Portal.AbsoluteUri, 3);
        Guardar(guarda, cofre, new EnvioDaGravacao(CodigoDoEnvio.ausente), Portal.AbsoluteUri, 2);
        // A recording with no send and a different Portal address shows as "Outro Portal", with no
        // link and no project change.
        Guardar(guarda, cofre, null, "https://outro.test/", 1);
        var conta = new Conta(Portal, new ClienteDoPortal(Portal, new HttpClient()), () => new EscutaLocal(),
            new CofreNaMemoria(), new Preferencias(Path.Combine(Pasta.Nova(), "p.json")), "PC", _ => { });
        var gravador = new Gravador(guarda, () => cofre, new CapturaFalsa()) { Portal = Portal };
        // Recarregar loads the saved recordings from Guarda; EstadoDaTela reads them from the
        // Gravador.
        gravador.Recarregar();

        // The account never signed in, hence Desconectada. Passing tocando: enviada makes only
        // that row's play action read "Parar".
        var tela = EstadoDaTela.De(conta, gravador, tocando: enviada, opcoesDeProjeto: 2);

        Assert.Equal(SituacaoDaTela.Desconectada, tela.Situacao);
        Assert.Equal(["Enviada", "Falhou", "Fora do Portal", "Outro Portal"], tela.Lista.Select(l => l.Situacao));
        var (e, f, a, o) = (tela.Lista[0], tela.Lista[1], tela.Lista[2], tela.Lista[3]);
        Assert.Equal(new Uri("https://portal.test/gravacoes/" + Guid.Empty), e.NoPortal);
        Assert.Equal(("Parar", false), (e.Ouvir, e.PodeMudarProjeto));
        // A failed send offers "try again" but not "send again"; an absent one (next line) offers
        // the reverse.
        Assert.Equal(("Grande demais.", true, false, true), (f.Motivo, f.PodeTentarDeNovo, f.PodeEnviarDeNovo, f.PodeMudarProjeto));
        Assert.Equal((TextosDaJanela.ForaDoPortal, true, false), (a.Observacao, a.PodeEnviarDeNovo, a.PodeTentarDeNovo));
        Assert.Equal((TextosDaJanela.DeOutroPortal, null, false), (o.Observacao, o.NoPortal, o.PodeMudarProjeto));
        Assert.Equal("01:00 · Iniciada no app · 144 bytes · Projeto do computador", o.Descricao);
        Assert.Equal("Ouvir", o.Ouvir);
    }

    [Fact]
    public void OsAppsDeReuniaoSaemDasChavesDoMicrofone()
    {
        // Zoom comes from the first list, the paths, and has no microphone entry. Teams comes from
        // its key. Chrome and Edge merge into one "navegador". Notepad and Sound Recorder add
        // nothing, and neither does Firefox, the only entry with a nonzero third value.
        var apps = MicrofoneEmUso.AppsDeReuniao(
            [@"C:\Program Files\Zoom\bin\Zoom.exe"],
            [
                new UsoDoMicrofone("MSTeams_8wekyb3d8bbwe", 5, 0),
                new UsoDoMicrofone("C:#Program Files#Google#Chrome#Application#chrome.exe", 5, 0),
                new UsoDoMicrofone("Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe", 5, 0),
                new UsoDoMicrofone("C:#Windows#notepad.exe", 5, 0),
                new UsoDoMicrofone("Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe", 5, 0),
                new UsoDoMicrofone("C:#Program Files#Mozilla Firefox#firefox.exe", 5, 9),
            ]);

        Assert.Equal(["Zoom", "Teams", "navegador"], apps);
    }

    [Fact]
    public void APaginaDeRetornoSaiDosTokensDaMarca()
    {
        var pagina = PaginaDeRetorno.Html(recebido: true);

        // Both brand colours must appear, one for each palette, so the page follows light and dark
        // themes.
        Assert.Contains("--marca: #1F3A8A;", pagina);
        Assert.Contains("--marca: #8FA8F5;", pagina);
        Assert.Contains("border-radius: 12px", pagina);
        Assert.Contains("letter-spacing: -0.01em", pagina);
        Assert.Contains("<h1>Autorização recebida</h1>", pagina);
        // The dark palette must hold 15 colours.
        Assert.Equal(15, Pinceis.Cores(escuro: true).Count);
    }
}
