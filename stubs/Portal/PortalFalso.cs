/*
 * STAND-IN FOR THE COMPANY'S PORTAL, not the Portal itself: a small ASP.NET Core server that does
 * the Portal's side of the contract the app speaks (sign-in through the browser with PKCE, token
 * and renewal, sign-out, projects, uploads and their check, the recording's page), in memory, for
 * one account, so that the app can run and be tested on this machine.
 *
 * Settings, from the environment (prefix PORTAL_) or the arguments (--Nome=...):
 *   Endereco       where it listens, on loopback        (default http://127.0.0.1:5080)
 *   Nome           the account's name                    (default Ana Souza)
 *   Prazo          the access key's lifetime, seconds    (default 3600)
 *   DiasDeGuarda   days a sent recording stays on the computer (default 30)
 *   VersaoMinima   the lowest app version taken          (default none)
 *   TamanhoMaximo  the largest recording file, bytes      (default 209715200)
 * The projects come from projetos.json beside the program.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace Talritro.Stubs.Portal;

/// <summary>
/// Keeps every piece of state in memory for the life of the application that one Criar call builds,
/// so a restart forgets all sign-ins and recordings. An id in pedidos becomes a one-use code in
/// codigos when the authorization page is answered with "sim". The token route turns that code, or
/// a known renewal, into an access key that acessos stores with its expiry. Sign-out removes the
/// renewal, and from then on Autorizado refuses every access key tied to it. Deleting a recording
/// only marks it Apagada, so a later upload under the same id gets 410.
/// </summary>
public static class PortalFalso
{
    public static void Main(string[] args) => Criar(args).Run();

    sealed record Pedido(string Desafio, string Retorno, string Estado);
    sealed record Gravacao(string Origem, string Inicio, string Fim, string? Projeto, long Tamanho)
    {
        public bool Apagada { get; set; }
    }

    /// <summary>Monta o servidor com as configurações; quem chama o inicia.</summary>
    public static WebApplication Criar(string[] args)
    {
        var construtor = WebApplication.CreateSlimBuilder(args);
        construtor.Configuration.AddEnvironmentVariables("PORTAL_").AddCommandLine(args);
        var config = construtor.Configuration;
        var endereco = config["Endereco"] ?? "http://127.0.0.1:5080";
        var nome = config["Nome"] ?? "Ana Souza";
        var prazo = int.Parse(config["Prazo"] ?? "3600");
        var dias = int.Parse(config["DiasDeGuarda"] ?? "30");
        var minima = config["VersaoMinima"];
        var tamanhoMaximo = long.Parse(config["TamanhoMaximo"] ?? "209715200");
        construtor.WebHost.UseUrls(endereco);
        construtor.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = tamanhoMaximo + 1024 * 1024);
        construtor.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = tamanhoMaximo + 1024 * 1024);
        var app = construtor.Build();

        // The account's stable id: the same name always gives the same "sub".
        var conta = "conta-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(nome)))[..16];
        var chaveDoJwt = RandomNumberGenerator.GetBytes(32);
        var pedidos = new ConcurrentDictionary<string, Pedido>();
        var codigos = new ConcurrentDictionary<string, Pedido>();
        var renovacoes = new ConcurrentDictionary<string, bool>();
        var acessos = new ConcurrentDictionary<string, (string Renovacao, DateTimeOffset Vence)>();
        var gravacoes = new ConcurrentDictionary<Guid, Gravacao>();
        var projetos = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "projetos.json"));

        app.MapGet("/aplicativo/autorizar", (HttpRequest r) =>
        {
            var q = r.Query;
            if (q["aplicativo"] != "talritro" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"])
                || string.IsNullOrEmpty(q["state"]) || !RetornoLocal(q["redirect_uri"]))
                return Pagina("Pedido inválido", "<p>Este pedido de autorização não confere.</p>", 400);
            var id = Aleatorio();
            pedidos[id] = new Pedido(q["code_challenge"]!, q["redirect_uri"]!, q["state"]!);
            return Pagina("Autorizar este computador",
                $"<p>{Html(q["dispositivo"])} quer entrar na conta de {Html(nome)}.</p>" +
                $"<p><a id=\"autorizar\" href=\"/aplicativo/autorizar/{id}?resposta=sim\">Autorizar</a> " +
                $"<a id=\"cancelar\" href=\"/aplicativo/autorizar/{id}?resposta=nao\">Cancelar</a></p>");
        });

        app.MapGet("/aplicativo/autorizar/{id}", (string id, string? resposta) =>
        {
            if (!pedidos.TryRemove(id, out var pedido))
                return Pagina("Pedido inválido", "<p>Este pedido já foi respondido.</p>", 400);
            var estado = "state=" + Uri.EscapeDataString(pedido.Estado);
            if (resposta != "sim")
                return Results.Redirect(pedido.Retorno + "?error=acesso_negado&" + estado);
            var codigo = Aleatorio();
            codigos[codigo] = pedido;
            return Results.Redirect(pedido.Retorno + "?code=" + codigo + "&" + estado);
        });

        app.MapPost("/api/auth/aplicativo/token", async (HttpRequest r) =>
        {
            JsonElement corpo;
            try { corpo = (await JsonDocument.ParseAsync(r.Body)).RootElement; }
            catch (JsonException) { return Erro(400, "pedido_invalido", "O pedido não é JSON."); }
            string? Campo(string n) => corpo.ValueKind == JsonValueKind.Object && corpo.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string renovacao;
            switch (Campo("tipo"))
            {
                case "codigo":
                    // A code works once, for the verifier whose S256 is the challenge and the same return.
                    if (Campo("code") is not { } codigo || !codigos.TryRemove(codigo, out var pedido)
                        || Campo("code_verifier") is not { } verificador || Campo("redirect_uri") != pedido.Retorno
                        || Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verificador))) != pedido.Desafio)
                        return Erro(401, "codigo_invalido", "O código de autorização não vale.");
                    renovacao = Aleatorio();
                    renovacoes[renovacao] = true;
                    break;
                case "renovacao":
                    if (Campo("renovacao") is not { } dada || !renovacoes.ContainsKey(dada))
                        return Erro(401, "renovacao_invalida", "A sessão terminou.");
                    renovacao = dada;
                    break;
                default:
                    return Erro(400, "pedido_invalido", "O tipo do pedido não existe.");
            }
            var acesso = Jwt(conta, nome, DateTimeOffset.UtcNow.AddSeconds(prazo), chaveDoJwt);
            acessos[acesso] = (renovacao, DateTimeOffset.UtcNow.AddSeconds(prazo));
            return Results.Json(new { acesso, renovacao, nome, prazo, talritro = new { diasDeGuarda = dias, versaoMinima = minima } });
        });

        // Every Bearer route answers 401 for an unknown or expired access key.
        bool Autorizado(HttpRequest r, out string renovacao)
        {
            var cabecalho = r.Headers.Authorization.ToString();
            renovacao = string.Empty;
            if (!cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) || !acessos.TryGetValue(cabecalho[7..], out var sessao)
                || sessao.Vence <= DateTimeOffset.UtcNow || !renovacoes.ContainsKey(sessao.Renovacao))
                return false;
            renovacao = sessao.Renovacao;
            return true;
        }
        var semAcesso = Erro(401, "acesso_invalido", "O acesso não vale.");

        app.MapPost("/api/auth/aplicativo/sair", (HttpRequest r) =>
        {
            if (!Autorizado(r, out var renovacao)) return semAcesso;
            renovacoes.TryRemove(renovacao, out _);
            return Results.NoContent();
        });

        app.MapGet("/api/aplicativo/projetos", (HttpRequest r) =>
            Autorizado(r, out _) ? Results.Text(projetos, "application/json") : semAcesso);

        app.MapPut("/api/aplicativo/gravacoes/{id:guid}", async (Guid id, HttpRequest r) =>
        {
            if (!Autorizado(r, out _)) return semAcesso;
            if (!r.HasFormContentType) return Erro(400, "campo_ausente", "O envio não é um formulário.");
            var form = await r.ReadFormAsync();
            var arquivo = form.Files["file"];
            if (string.IsNullOrEmpty(form["origem"]) || string.IsNullOrEmpty(form["inicio"]) || string.IsNullOrEmpty(form["fim"]) || arquivo is null)
                return Erro(400, "campo_ausente", "Falta um campo da gravação.");
            if (arquivo.Length > tamanhoMaximo)
                return Erro(413, "grande_demais", "A gravação passa do tamanho que o Portal aceita.");
            var nova = new Gravacao(form["origem"]!, form["inicio"]!, form["fim"]!, string.IsNullOrEmpty(form["projeto"]) ? null : form["projeto"].ToString(), arquivo.Length);
            var guardada = gravacoes.GetOrAdd(id, nova);
            // The same recording sent again is taken again; another one under this id is not.
            if (guardada.Apagada) return Erro(410, "gravacao_apagada", "A gravação foi apagada no Portal.");
            if (guardada.Origem != nova.Origem || guardada.Inicio != nova.Inicio)
                return Erro(409, "id_em_uso", "O Portal já tem outra gravação com este identificador.");
            gravacoes[id] = nova;
            return Results.Json(new { id }, statusCode: 201);
        });

        app.MapGet("/api/aplicativo/gravacoes/{id:guid}", (Guid id, HttpRequest r) =>
        {
            if (!Autorizado(r, out _)) return semAcesso;
            if (!gravacoes.TryGetValue(id, out var g)) return Erro(404, "gravacao_inexistente", "O Portal não tem esta gravação.");
            if (g.Apagada) return Erro(410, "gravacao_apagada", "A gravação foi apagada no Portal.");
            return Results.Json(new { id, origem = g.Origem, inicio = g.Inicio, fim = g.Fim, projeto = g.Projeto, tamanho = g.Tamanho });
        });

        app.MapGet("/gravacoes/{id:guid}", (Guid id) =>
        {
            if (!gravacoes.TryGetValue(id, out var g)) return Pagina("Gravação inexistente", "<p>O Portal não tem esta gravação.</p>", 404);
            if (g.Apagada) return Pagina("Gravação apagada", "<p>Esta gravação foi apagada no Portal.</p>", 410);
            return Pagina("Gravação",
                $"<p>{Html(g.Inicio)} a {Html(g.Fim)} · {Html(g.Origem)} · {Html(g.Projeto ?? "sem projeto")} · {g.Tamanho} bytes</p>" +
                $"<form method=\"post\" action=\"/gravacoes/{id}/apagar\"><button>Apagar no Portal</button></form>");
        });

        app.MapPost("/gravacoes/{id:guid}/apagar", (Guid id) =>
        {
            if (gravacoes.TryGetValue(id, out var g)) g.Apagada = true;
            return Results.Redirect("/gravacoes/" + id);
        });

        return app;
    }

    /// <summary>Só o retorno do próprio computador: http://127.0.0.1:PORTA/retorno.</summary>
    static bool RetornoLocal(string? texto) =>
        Uri.TryCreate(texto, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1"
        && !uri.IsDefaultPort && uri.AbsolutePath == "/retorno" && uri.Query.Length == 0 && uri.UserInfo.Length == 0;

    static string Jwt(string sub, string nome, DateTimeOffset vence, byte[] chave)
    {
        var cabecalho = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var carga = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { sub, name = nome, exp = vence.ToUnixTimeSeconds(), jti = Aleatorio() }));
        return cabecalho + "." + carga + "." + Base64Url(HMACSHA256.HashData(chave, Encoding.ASCII.GetBytes(cabecalho + "." + carga)));
    }

    static string Aleatorio() => Base64Url(RandomNumberGenerator.GetBytes(24));

    static string Base64Url(byte[] dados) => Convert.ToBase64String(dados).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static IResult Erro(int codigo, string erro, string mensagem) => Results.Json(new { erro, mensagem }, statusCode: codigo);

    static string Html(string? texto) => WebUtility.HtmlEncode(texto ?? string.Empty);

    static IResult Pagina(string titulo, string corpo, int codigo = 200) => Results.Content(
        $"<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>{Html(titulo)} · Portal (stand-in)</title></head>" +
        $"<body><h1>{Html(titulo)}</h1>{corpo}</body></html>", "text/html; charset=utf-8", Encoding.UTF8, codigo);
}
