/*
 * The session, the project list and the default project, through ClienteDoPortal, Conta and
 * Projetos over a fake HTTP handler, as the program joins them.
 */
using System.Net;
using Talritro.Base;

namespace Talritro.Base.Tests;

public class PortalTestes
{
    static readonly Uri Portal = new("https://portal.test/");

    [Fact]
    public async Task ASessaoVemDaRespostaDoTokenEOUsuarioDoSub()
    {
        // The handler returns a session only when the request body carries "tipo":"codigo" and
        // returns "{}" otherwise, so the test also fails if Trocar sends a different grant type.
        var rede = new Manipulador((_, corpo) =>
            (HttpStatusCode.OK, corpo.Contains("\"tipo\":\"codigo\"") ? Jwt.Sessao("pessoa-7") : "{}"));
        var cliente = new ClienteDoPortal(Portal, new HttpClient(rede));

        var sessao = await cliente.Trocar("c", "v", "http://127.0.0.1:5000/retorno", default);

        // The user is read back from the access token, so this checks that the "pessoa-7" given to
        // Jwt.Sessao survives the exchange.
        Assert.Equal("pessoa-7", SessaoDoPortal.Usuario(sessao.Acesso));
        Assert.Equal(("r1", "Ana Souza", 3600), (sessao.Renovacao, sessao.Nome, sessao.Prazo));
        Assert.Equal((30, "1.2"), (sessao.Talritro!.DiasDeGuarda, sessao.Talritro.VersaoMinima));
        // Assert.Single pins the exchange to exactly one request, the POST to the token path, with
        // no extra calls.
        Assert.Equal("POST /api/auth/aplicativo/token", Assert.Single(rede.Pedidos));
    }

    /// <summary>
    /// The cases map as follows. A 401 becomes SessaoInvalida. A 200 whose access token is not a
    /// JWT, or which lacks "renovacao", is unreadable. A 400 with "erro" and "mensagem" passes the
    /// Portal's own message through. A non-JSON 500 names its status code.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", typeof(FalhaDeConta.SessaoInvalida), "A sessão terminou. Entre de novo.")]
    [InlineData(200, "{\"acesso\":\"nao-e-jwt\",\"renovacao\":\"r\",\"nome\":\"n\",\"prazo\":60}", typeof(FalhaDeConta.Portal), "A resposta do Portal veio ilegível.")]
    [InlineData(200, "{\"acesso\":\"x.e30.y\",\"nome\":\"n\",\"prazo\":60}", typeof(FalhaDeConta.Portal), "A resposta do Portal veio ilegível.")]
    [InlineData(400, "{\"erro\":\"codigo_invalido\",\"mensagem\":\"O código expirou.\"}", typeof(FalhaDeConta.Portal), "O código expirou.")]
    [InlineData(500, "<html>", typeof(FalhaDeConta.Portal), "O Portal recusou o pedido (500).")]
    public async Task UmaRespostaRecusadaOuIlegivelEFalhaDeConta(int codigo, string corpo, Type tipo, string mensagem)
    {
        var cliente = new ClienteDoPortal(Portal, new HttpClient(new Manipulador((_, _) => ((HttpStatusCode)codigo, corpo))));

        // ThrowsAnyAsync also accepts subclasses of FalhaDeConta, so IsType below is what pins the
        // exact subtype.
        var falha = await Assert.ThrowsAnyAsync<FalhaDeConta>(() => cliente.Renovar("r", default));

        Assert.IsType(tipo, falha);
        Assert.Equal(mensagem, falha.Message);
    }

    /// <summary>Uma conta já conectada, que renova o acesso no Portal falso na primeira chamada.</summary>
    static (Conta, Projetos, Preferencias) Conectada(Func<string, (HttpStatusCode, string)> projetos, string? arquivo = null)
    {
        // Every path ending in /token gets a fresh session. Any other request goes to the test's
        // delegate with the Authorization header text, or an empty string when there is none.
        var rede = new Manipulador((pedido, _) => pedido.RequestUri!.AbsolutePath.EndsWith("/token")
            ? (HttpStatusCode.OK, Jwt.Sessao("pessoa-7"))
            : projetos(pedido.Headers.Authorization?.ToString() ?? string.Empty));
        var cliente = new ClienteDoPortal(Portal, new HttpClient(rede));
        // Passing the same arquivo to a second call lets that call read what the first one saved.
        var preferencias = new Preferencias(arquivo ?? Path.Combine(Pasta.Nova(), "preferencias.json"))
        { Nome = "Ana Souza", Portal = Portal.AbsoluteUri };
        var conta = new Conta(Portal, cliente, () => new EscutaLocal(), new CofreNaMemoria { Valor = "r0" }, preferencias, "PC", _ => { });
        return (conta, new Projetos(conta, cliente, preferencias), preferencias);
    }

    [Fact]
    public async Task AListaDeProjetosVemDoPortalDepoisDoProjetoDoComputador()
    {
        // Only a "Bearer " header longer than 20 characters gets the list, so the list arrives
        // only after the account has renewed and attached the new access token. An empty header
        // gets 401.
        var (conta, projetos, _) = Conectada(autorizacao => autorizacao.StartsWith("Bearer ") && autorizacao.Length > 20
            ? (HttpStatusCode.OK, "[{\"chave\":\"p1\",\"nome\":\"Vendas\"},{\"chave\":\"p2\",\"nome\":\"Suporte\"}]")
            : (HttpStatusCode.Unauthorized, "{}"));

        await projetos.Atualizar();

        Assert.True(conta.Conectada);
        Assert.Null(projetos.AvisoDaLista);
        // Opcoes starts with null, the computer's project, ahead of the Portal's entries, and
        // Projetos.Nome shows null as "Projeto do computador".
        Assert.Equal([null, new ProjetoDoApp("p1", "Vendas"), new ProjetoDoApp("p2", "Suporte")], projetos.Opcoes);
        Assert.Equal(["Projeto do computador", "Vendas"], projetos.Opcoes.Take(2).Select(Projetos.Nome));
    }

    /// <summary>
    /// A 500, entries without "nome", and an object instead of an array all give the same warning,
    /// differing only by status code.
    /// </summary>
    [Theory]
    [InlineData(500, "[]", "Não foi possível ler os projetos do Portal (500).")]
    [InlineData(200, "[{\"chave\":\"p1\"}]", "Não foi possível ler os projetos do Portal (200).")]
    [InlineData(200, "{\"chave\":\"p1\"}", "Não foi possível ler os projetos do Portal (200).")]
    public async Task UmaListaQueNaoVemFicaNoAviso(int codigo, string corpo, string aviso)
    {
        var (_, projetos, _) = Conectada(_ => ((HttpStatusCode)codigo, corpo));

        await projetos.Atualizar();

        Assert.Equal(aviso, projetos.AvisoDaLista);
        // After a failed read the options keep only the null entry, so the computer's project is
        // still selectable.
        Assert.Equal([null], projetos.Opcoes);
    }

    [Fact]
    public void OProjetoPadraoFicaGuardadoNasPreferencias()
    {
        var arquivo = Path.Combine(Pasta.Nova(), "preferencias.json");
        var (_, projetos, _) = Conectada(_ => (HttpStatusCode.OK, "[]"), arquivo);

        projetos.Escolher(new ProjetoDoApp("p2", "Suporte"));
        // A fresh Conta and Projetos on the same file must find the choice made above.
        var (_, depois, preferencias) = Conectada(_ => (HttpStatusCode.OK, "[]"), arquivo);

        Assert.Equal(new ProjetoDoApp("p2", "Suporte"), depois.Padrao);
        // Saving the default project keeps the Nome already stored in the same file.
        Assert.Equal("Ana Souza", preferencias.Nome);
        // Choosing null returns the default to the computer's project.
        depois.Escolher(null);
        Assert.Null(depois.Padrao);
    }
}
