/*
 * Talks to the Portal over the shared HttpClient and builds every route with Rota. Trocar and
 * Renovar both go through Sessao, which posts JSON to the token route. The other calls send the
 * access token as a Bearer header. Network failures are handled per call: Sessao and Projetos
 * throw SemConexao, Enviar and Consultar return a retry or undetermined result, and Sair swallows
 * them. Every call except Sair turns a 401 into FalhaDeConta.SessaoInvalida.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Talritro.Base;

/// <summary>
/// O cliente do Portal: a entrada e a renovação da sessão, o envio e a consulta das
/// gravações e a lista de projetos.
/// </summary>
public sealed class ClienteDoPortal : IServicoDoPortal, IServicoDeEnvio, IServicoDeProjetos
{
    /// <summary>
    /// Error code the Portal puts in a 404 body when it holds no recording with that id; Consultar
    /// answers Ausente only for a 404 that carries it.
    /// </summary>
    public const string GravacaoInexistente = "gravacao_inexistente";

    private readonly Uri endereco;
    private readonly HttpClient rede;

    public ClienteDoPortal(Uri endereco, HttpClient rede)
    {
        this.endereco = endereco;
        this.rede = rede;
    }

    /// <summary>Troca o código de autorização por uma sessão.</summary>
    public Task<SessaoDoPortal> Trocar(string codigo, string verificador, string retorno,
        CancellationToken cancelamento)
        => Sessao([
            ("tipo", "codigo"),
            ("code", codigo),
            ("code_verifier", verificador),
            ("redirect_uri", retorno),
        ], cancelamento);

    /// <summary>
    /// Exchanges a renewal token for a fresh session on the same token route as Trocar, so it fails
    /// the same ways: SemConexao without a network and SessaoInvalida on 401.
    /// </summary>
    public Task<SessaoDoPortal> Renovar(string renovacao, CancellationToken cancelamento)
        => Sessao([
            ("tipo", "renovacao"),
            ("renovacao", renovacao),
        ], cancelamento);

    /// <summary>
    /// Avisa o Portal da saída; as falhas de rede são ignoradas, e sair nunca falha.
    /// </summary>
    public async Task Sair(string acesso, CancellationToken cancelamento)
    {
        // The response is disposed unread, so the call completes whatever status comes back;
        // network errors and cancellation are caught below.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, Rota("api/auth/aplicativo/sair"));
        pedido.Headers.TryAddWithoutValidation("Authorization", "Bearer " + acesso);
        try { using var resposta = await rede.SendAsync(pedido, cancelamento).ConfigureAwait(false); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Entrega a gravação ao Portal; uma falha de rede pede para tentar depois.
    /// </summary>
    public async Task<RespostaDoEnvio> Enviar(GravacaoParaEnviar gravacao, byte[] audio, string acesso,
        CancellationToken cancelamento)
    {
        // A new Formulario per request gives each body its own boundary, and Tipo must come from
        // this same instance for the parts to be split.
        var partes = new Formulario();
        // The id, written with hyphens, names the recording in the route, so the same Guid reaches
        // this PUT and the GET in Consultar.
        using var pedido = new HttpRequestMessage(HttpMethod.Put, Rota("api/aplicativo/gravacoes/" + gravacao.Id.ToString("D")));
        pedido.Headers.TryAddWithoutValidation("Authorization", "Bearer " + acesso);

        var campos = new List<(string, string)>
        {
            ("origem", gravacao.Origem),
            ("inicio", Instante(gravacao.Inicio)),
            ("fim", Instante(gravacao.Fim)),
        };
        // Without a project the field is left out entirely instead of being sent empty.
        if (gravacao.Projeto is not null) campos.Add(("projeto", gravacao.Projeto));
        var corpo = partes.Corpo(campos.ToArray(), audio);
        pedido.Content = new ByteArrayContent(corpo);
        pedido.Content.Headers.TryAddWithoutValidation("Content-Type", partes.Tipo);

        HttpResponseMessage resposta;
        // Any network failure or cancellation returns TenteDepois instead of throwing, so the
        // caller gets a result it can retry.
        try { resposta = await rede.SendAsync(pedido, cancelamento).ConfigureAwait(false); }
        catch (HttpRequestException) { return RespostaDoEnvio.TenteDepois; }
        catch (TaskCanceledException) { return RespostaDoEnvio.TenteDepois; }
        catch (ObjectDisposedException) { return RespostaDoEnvio.TenteDepois; }

        using (resposta)
        {
            // The body is read before the status is examined because a refusal takes its message
            // from it.
            var texto = await resposta.Content.ReadAsStringAsync(cancelamento).ConfigureAwait(false);
            var codigo = (int)resposta.StatusCode;

            // 200 or 201 means stored, 409 means the id is already taken and 410 means it was
            // deleted on the Portal; 401 is the only status that throws.
            if (codigo is 200 or 201) return RespostaDoEnvio.Recebida;
            if (codigo == 401) throw new FalhaDeConta.SessaoInvalida();
            if (codigo == 409) return RespostaDoEnvio.IdEmUso;
            if (codigo == 410) return RespostaDoEnvio.Apagada;
            // A refusal carries the Portal's message when the body has one; otherwise a 413, for
            // instance, yields "O Portal recusou a gravação (413).".
            if (codigo is 400 or 403 or 413)
                return RespostaDoEnvio.Recusada(SessaoDoPortal.Mensagem(texto)
                    ?? "O Portal recusou a gravação (" + codigo.ToString(CultureInfo.InvariantCulture) + ").");

            // Every other status, including 404 and server errors, is treated as transient.
            return RespostaDoEnvio.TenteDepois;
        }
    }

    /// <summary>
    /// Pergunta pela gravação no mesmo apontamento em que ela é enviada.
    /// </summary>
    public async Task<PresencaNoPortal> Consultar(Guid id, string acesso, CancellationToken cancelamento)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, Rota("api/aplicativo/gravacoes/" + id.ToString("D")));
        pedido.Headers.TryAddWithoutValidation("Authorization", "Bearer " + acesso);

        HttpResponseMessage resposta;
        try { resposta = await rede.SendAsync(pedido, cancelamento).ConfigureAwait(false); }
        catch (HttpRequestException) { return PresencaNoPortal.Indefinida; }
        catch (TaskCanceledException) { return PresencaNoPortal.Indefinida; }
        catch (ObjectDisposedException) { return PresencaNoPortal.Indefinida; }

        using (resposta)
        {
            var texto = await resposta.Content.ReadAsStringAsync(cancelamento).ConfigureAwait(false);
            // A 404 counts as absence only when its body names GravacaoInexistente; any other 404
            // stays Indefinida, so a recording is never taken as gone on a bare status.
            return (int)resposta.StatusCode switch
            {
                200 => PresencaNoPortal.Esta,
                401 => throw new FalhaDeConta.SessaoInvalida(),
                404 when SessaoDoPortal.CodigoDeErro(texto) == GravacaoInexistente => PresencaNoPortal.Ausente,
                410 => PresencaNoPortal.Apagada,
                _ => PresencaNoPortal.Indefinida,
            };
        }
    }

    /// <summary>
    /// Os projetos em que a pessoa pode pôr uma gravação.
    /// </summary>
    public async Task<IReadOnlyList<ProjetoDoApp>> Projetos(string acesso, CancellationToken cancelamento)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, Rota("api/aplicativo/projetos"));
        pedido.Headers.TryAddWithoutValidation("Authorization", "Bearer " + acesso);

        HttpResponseMessage resposta;
        try { resposta = await rede.SendAsync(pedido, cancelamento).ConfigureAwait(false); }
        catch (HttpRequestException) { throw new FalhaDeConta.SemConexao(); }
        catch (TaskCanceledException) { throw new FalhaDeConta.SemConexao(); }
        catch (ObjectDisposedException) { throw new FalhaDeConta.SemConexao(); }

        using (resposta)
        {
            var codigo = (int)resposta.StatusCode;
            if (codigo == 401) throw new FalhaDeConta.SessaoInvalida();

            var texto = await resposta.Content.ReadAsStringAsync(cancelamento).ConfigureAwait(false);
            if (codigo == 200)
            {
                // A 200 whose JSON cannot be parsed falls through to the same failure as a non-200
                // status, which passes the status code to ListaDeProjetos.FalhaDoPortal.
                try { return ListaDeProjetos.Ler(texto); }
                catch (JsonException) { /* uma resposta ilegível conta como qualquer falha do Portal */ }
            }
            throw new FalhaDeConta.Portal(ListaDeProjetos.FalhaDoPortal(codigo));
        }
    }

    /// <summary>
    /// Em UTC com os milissegundos.
    /// </summary>
    public static string Instante(DateTimeOffset data)
        => data.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Aos dois pedidos de entrada, que mandam campos diferentes e trazem o mesmo de volta.
    /// </summary>
    private async Task<SessaoDoPortal> Sessao(
        (string nome, string valor)[] campos, CancellationToken cancelamento)
    {
        // Trocar and Renovar share this route and this reply handling, and only the fields they
        // send, starting with tipo, differ.
        using var pedido = new HttpRequestMessage(HttpMethod.Post, Rota("api/auth/aplicativo/token"));
        pedido.Content = new StringContent(Json(campos), Encoding.UTF8, "application/json");

        HttpResponseMessage resposta;
        try { resposta = await rede.SendAsync(pedido, cancelamento).ConfigureAwait(false); }
        catch (HttpRequestException) { throw new FalhaDeConta.SemConexao(); }
        catch (TaskCanceledException) { throw new FalhaDeConta.SemConexao(); }
        catch (ObjectDisposedException) { throw new FalhaDeConta.SemConexao(); }

        using (resposta)
        {
            var texto = await resposta.Content.ReadAsStringAsync(cancelamento).ConfigureAwait(false);
            if (resposta.StatusCode == HttpStatusCode.Unauthorized)
                throw new FalhaDeConta.SessaoInvalida();
            if (resposta.StatusCode == HttpStatusCode.OK)
            {
                // A FalhaDeConta raised while parsing a 200 is replaced by a Portal failure, so an
                // unreadable reply is never reported as an invalid session.
                try { return SessaoDoPortal.Ler(texto); }
                catch (FalhaDeConta) { throw new FalhaDeConta.Portal("A resposta do Portal veio ilegível."); }
                catch (JsonException) { throw new FalhaDeConta.Portal("A resposta do Portal veio ilegível."); }
            }

            // Any other status becomes a Portal failure with the body's message, or with the code,
            // as in "O Portal recusou o pedido (500).".
            throw new FalhaDeConta.Portal(
                SessaoDoPortal.Mensagem(texto) ??
                "O Portal recusou o pedido (" + ((int)resposta.StatusCode).ToString(CultureInfo.InvariantCulture) + ").");
        }
    }

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added, so a base ending in /base or in
    /// /base/ both give /base/api/aplicativo/projetos instead of losing the last segment.
    /// </summary>
    private Uri Rota(string caminho) => new(endereco.AbsoluteUri.TrimEnd('/') + "/" + caminho);

    /// <summary>Só campos de texto.</summary>
    private static string Json((string nome, string valor)[] campos)
    {
        // Values go through JsonSerializer, which quotes and escapes them, while names are written
        // as given; tipo=renovacao and renovacao=abc give {"tipo":"renovacao","renovacao":"abc"}.
        var sb = new StringBuilder("{");
        for (var i = 0; i < campos.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(campos[i].nome).Append("\":")
              .Append(JsonSerializer.Serialize(campos[i].valor));
        }
        return sb.Append('}').ToString();
    }
}
