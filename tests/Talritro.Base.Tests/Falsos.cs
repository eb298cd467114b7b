/*
 * What the tests put in place of the network, the capture and the Windows vault: an HTTP handler
 * that answers from a function, a capture whose frames the test pushes, a vault in memory, and a
 * JWT built for a given person.
 */
using System.Net;
using System.Text;
using Talritro.Base;

namespace Talritro.Base.Tests;

/// <summary>
/// Gives the tests a network, a capture and a vault that they control. Manipulador hands each
/// request, with its body already read, to the test's function and answers with whatever that
/// function returns, always as JSON. It also records the method and path of every request.
/// CapturaFalsa passes a frame to the recorder only when the test calls Quadro, and only between
/// Iniciar and Parar. Jwt builds tokens and session replies whose "sub" the test chooses.
/// </summary>
sealed class Manipulador(Func<HttpRequestMessage, string, (HttpStatusCode, string)> responder) : HttpMessageHandler
{
    public List<string> Pedidos { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelamento)
    {
        var corpo = pedido.Content is null ? string.Empty : await pedido.Content.ReadAsStringAsync(cancelamento);
        // The handler can be called from several requests at once, so the list is locked while a
        // request is added.
        lock (Pedidos) Pedidos.Add(pedido.Method + " " + pedido.RequestUri!.AbsolutePath);
        var (codigo, texto) = responder(pedido, corpo);
        return new HttpResponseMessage(codigo) { Content = new StringContent(texto, Encoding.UTF8, "application/json"), RequestMessage = pedido };
    }
}

sealed class CapturaFalsa : ICaptura
{
    Action<byte[]>? aoQuadro;
    public int Taxa => 48_000;
    public string Falha { get; set; } = null!;
    public string Aviso { get; set; } = null!;
    public bool MicrofoneDisponivel { get; set; } = true;
    public int Preparar() => Taxa;
    public void Iniciar(Action<byte[]> aoQuadro) => this.aoQuadro = aoQuadro;
    public void Parar() => aoQuadro = null;
    /// <summary>
    /// The frame reaches the recorder on the test's own thread, before this call returns. Before
    /// Iniciar or after Parar the frame is dropped.
    /// </summary>
    public void Quadro(byte[] quadro) => aoQuadro?.Invoke(quadro);
}

sealed class CofreNaMemoria : IGuardaDaSessao
{
    public string? Valor;
    /// <summary>
    /// Returns null when nothing is stored, for example after Apagar or on a vault that was never
    /// filled.
    /// </summary>
    public string Ler() => Valor!;
    public void Guardar(string renovacao) => Valor = renovacao;
    public void Apagar() => Valor = null;
}

static class Jwt
{
    public static string De(string sub) =>
        Parte("{\"alg\":\"HS256\"}") + "." + Parte("{\"sub\":\"" + sub + "\"}") + ".assinatura";

    static string Parte(string json) => Autorizacao.Base64Url(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Builds a body with the same shape as the token reply that PortalFalso gives (acesso,
    /// renovacao, nome, prazo, talritro), so code under test can read it as a real sign-in.
    /// </summary>
    public static string Sessao(string sub, string renovacao = "r1", int prazo = 3600) =>
        "{\"acesso\":\"" + De(sub) + "\",\"renovacao\":\"" + renovacao + "\",\"nome\":\"Ana Souza\",\"prazo\":" + prazo +
        ",\"talritro\":{\"diasDeGuarda\":30,\"versaoMinima\":\"1.2\"}}";
}

static class Pasta
{
    /// <summary>
    /// Each call creates a new, uniquely named folder under the temp directory. Nothing here
    /// deletes it afterwards.
    /// </summary>
    public static string Nova() => Directory.CreateTempSubdirectory("talritro-").FullName;
}
