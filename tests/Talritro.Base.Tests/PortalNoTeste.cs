/*
 * Starts the stand-in Portal on a free loopback port for one test, plays the browser on its
 * authorize page, and builds the app's core against it as the start does, with the test's capture
 * and a vault in memory that outlives one core (the same computer).
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Talritro.Base;
using Talritro.Stubs.Portal;

namespace Talritro.Base.Tests;

sealed class PortalNoTeste : IAsyncDisposable
{
    readonly WebApplication servidor;
    readonly Dictionary<string, CofreNaMemoria> cofres = new();
    readonly string pasta = Pasta.Nova();
    readonly HttpClient navegador = new(new HttpClientHandler { AllowAutoRedirect = false });

    PortalNoTeste(WebApplication servidor) => this.servidor = servidor;

    public Uri Endereco => new(servidor.Urls.First() + "/");

    /// <summary>O que o "navegador" responde na página de autorização.</summary>
    public string Resposta { get; set; } = "autorizar";

    public DateTimeOffset Agora { get; set; } = DateTimeOffset.UtcNow;

    public static async Task<PortalNoTeste> Iniciar(params string[] configuracoes)
    {
        var servidor = PortalFalso.Criar(["--Endereco=http://127.0.0.1:0", .. configuracoes]);
        await servidor.StartAsync();
        return new PortalNoTeste(servidor);
    }

    public Nucleo Nucleo(CapturaFalsa? captura = null, string versao = "1.0.0") =>
        new(Endereco, pasta, versao, "PC de teste", captura ?? new CapturaFalsa(),
            nome => cofres.TryGetValue(nome, out var c) ? c : cofres[nome] = new CofreNaMemoria(),
            new AssinaturaRecusada(), endereco => _ = Task.Run(() => Seguir(endereco)),
            relogio: () => Agora);

    /// <summary>Entra pelo navegador e espera a entrada acabar.</summary>
    public static async Task Entrar(Nucleo nucleo)
    {
        nucleo.Conta.Entrar();
        await nucleo.Conta.AguardarEntrada();
    }

    /// <summary>Abre a página de autorização, segue o link da resposta e o redirecionamento até o app.</summary>
    async Task Seguir(Uri endereco)
    {
        var pagina = await navegador.GetStringAsync(endereco);
        var link = Regex.Match(pagina, "id=\"" + Resposta + "\" href=\"([^\"]+)\"").Groups[1].Value;
        using var redirecionamento = await navegador.GetAsync(new Uri(endereco, WebUtility.HtmlDecode(link)));
        await navegador.GetAsync(redirecionamento.Headers.Location);
    }

    public async Task ApagarNoPortal(Guid id) => await navegador.PostAsync(new Uri(Endereco, "gravacoes/" + id + "/apagar"), null);

    public async ValueTask DisposeAsync() => await servidor.DisposeAsync();

    sealed class AssinaturaRecusada : IConferenciaDaAssinatura
    {
        public bool Valida(string caminho) => false;
    }
}
