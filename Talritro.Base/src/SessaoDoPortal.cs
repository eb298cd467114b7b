/*
 * Reads the Portal's reply to the token route into a session: the access key, the renewal, the
 * person's name, the key's lifetime in seconds and the settings the Portal sends for the app. A
 * missing field or an access key that is not a readable JWT is a FalhaDeConta. It also reads the
 * error code and the message from an error body, and the user (the JWT's "sub") from an access key.
 */
using System.Text;
using System.Text.Json;

using Talritro.Base.Gerado;

namespace Talritro.Base;

/// <summary>A sessão que o Portal devolve na entrada e na renovação.</summary>
public sealed class SessaoDoPortal(string acesso, string renovacao, string nome, int prazo, ConfiguracaoDoTalritro? talritro)
{
    private const string Ilegivel = "A resposta do Portal veio ilegível.";

    /// <summary>A chave de acesso, um JWT.</summary>
    public string Acesso { get; } = acesso;
    public string Renovacao { get; } = renovacao;
    public string Nome { get; } = nome;
    /// <summary>Quantos segundos o acesso vale.</summary>
    public int Prazo { get; } = prazo;
    public ConfiguracaoDoTalritro? Talritro { get; } = talritro;

    /// <summary>
    /// A sessão da resposta do Portal. Sem um dos campos, ou com um acesso que não se lê, é falha.
    /// </summary>
    public static SessaoDoPortal Ler(string json)
    {
        using var documento = JsonDocument.Parse(json);
        var raiz = documento.RootElement;
        if (raiz.ValueKind != JsonValueKind.Object
            || Texto(raiz, "acesso") is not { } acesso
            || Texto(raiz, "renovacao") is not { } renovacao
            || Texto(raiz, "nome") is not { } nome
            || !raiz.TryGetProperty("prazo", out var prazo) || prazo.ValueKind != JsonValueKind.Number
            || !prazo.TryGetInt32(out var segundos))
            throw new FalhaDeConta.Portal(Ilegivel);
        // Usuario throws the same failure when the key is not a JWT with a "sub".
        Usuario(acesso);
        var talritro = raiz.TryGetProperty("talritro", out var configuracao) && configuracao.ValueKind == JsonValueKind.Object
            ? configuracao.Deserialize<ConfiguracaoDoTalritro>()
            : null;
        return new SessaoDoPortal(acesso, renovacao, nome, segundos, talritro);
    }

    /// <summary>A mensagem de um corpo de erro do Portal, se houver.</summary>
    public static string? Mensagem(string corpo) => Campo(corpo, "mensagem");

    /// <summary>O código de um corpo de erro do Portal, se houver.</summary>
    public static string? CodigoDeErro(string corpo) => Campo(corpo, "erro");

    /// <summary>
    /// Quem é a pessoa: o "sub" do JWT de acesso. É o mesmo a cada entrada da mesma pessoa.
    /// </summary>
    public static string Usuario(string acesso)
    {
        var partes = acesso.Split('.');
        try
        {
            if (partes.Length == 3)
            {
                // The payload is Base64url without padding; it is padded back before decoding.
                var carga = partes[1].Replace('-', '+').Replace('_', '/');
                carga += new string('=', (4 - carga.Length % 4) % 4);
                using var documento = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(carga)));
                if (documento.RootElement.ValueKind == JsonValueKind.Object
                    && Texto(documento.RootElement, "sub") is { Length: > 0 } sub)
                    return sub;
            }
        }
        catch (FormatException) { }
        catch (JsonException) { }
        throw new FalhaDeConta.Portal(Ilegivel);
    }

    private static string? Campo(string corpo, string nome)
    {
        try
        {
            using var documento = JsonDocument.Parse(corpo);
            return documento.RootElement.ValueKind == JsonValueKind.Object ? Texto(documento.RootElement, nome) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Texto(JsonElement raiz, string nome) =>
        raiz.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.String ? valor.GetString() : null;
}
