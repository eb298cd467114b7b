using System.Security.Cryptography;
using System.Text;

namespace Talritro.Base;

/// <summary>Pedido de autorização no Portal com verificador e estado próprios (PKCE).</summary>
public sealed class Autorizacao(string verificador, string estado)
{
    public const string Aplicativo = "talritro";
    public const string Plataforma = "windows";
    /// <summary>
    /// 32 random bytes give a 43-character verifier (44 Base64 characters minus one "="). 16 bytes
    /// give a 22-character state.
    /// </summary>
    public Autorizacao() : this(Aleatorio(32), Aleatorio(16)) { }

    public string Verificador { get; } = verificador;
    public string Estado { get; } = estado;

    public string Desafio =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(this.Verificador)));

    public static string Retorno(int porta)
    {
        // Ports below 1024 or above 65535 are refused with FalhaDeConta.SemConexao before any URL
        // is built.
        if (porta is < 1024 or > 65535)
            throw new FalhaDeConta.SemConexao();
        return FormattableString.Invariant($"http://127.0.0.1:{porta}/retorno");
    }

    public Uri Endereco(Uri portal, string dispositivo, int porta)
    {
        var partes = new[]
        {
            "aplicativo=" + Uri.EscapeDataString(Aplicativo),
            "dispositivo=" + Uri.EscapeDataString(NomeDoDispositivo(dispositivo)),
            "redirect_uri=" + Uri.EscapeDataString(Retorno(porta)),
            "plataforma=" + Plataforma,
            "code_challenge=" + Uri.EscapeDataString(this.Desafio),
            "code_challenge_method=S256",
            "state=" + Uri.EscapeDataString(this.Estado),
        };
        return new Uri(portal.AbsoluteUri.TrimEnd('/') + "/aplicativo/autorizar?" + string.Join('&', partes));
    }

    public string Codigo(Uri retorno)
    {
        var campos = Consulta(retorno);
        // The state is checked first, so even an "acesso_negado" error with the wrong state is
        // reported as an invalid return.
        if (!campos.TryGetValue("state", out var estado) || !string.Equals(estado, this.Estado, StringComparison.Ordinal))
            throw new FalhaDeConta.RetornoInvalido();
        if (campos.TryGetValue("error", out var erro) && string.Equals(erro, "acesso_negado", StringComparison.Ordinal))
            throw new FalhaDeConta.Cancelada();
        if (!campos.TryGetValue("code", out var codigo) || codigo.Length == 0)
            throw new FalhaDeConta.RetornoInvalido();
        return codigo;
    }

    /// <summary>Nome trazido de outro sistema: sem controle, sem borda vazia, com teto.</summary>
    public static string NomeDoDispositivo(string nome)
    {
        var limpo = new StringBuilder(nome.Length);
        foreach (var letra in nome)
            if (!char.IsControl(letra)) limpo.Append(letra);
        var texto = limpo.ToString().Trim();
        if (texto.Length == 0) return "Windows";
        return texto.Length <= 120 ? texto : texto[..120];
    }

    /// <summary>Base64 sem preenchimento e só com caracteres seguros na URL (RFC 4648 §5).</summary>
    public static string Base64Url(byte[] dados) =>
        Convert.ToBase64String(dados).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Campos da consulta, com nomes exatos; numa chave repetida vale a primeira.</summary>
    public static Dictionary<string, string> Consulta(Uri endereco)
    {
        var campos = new Dictionary<string, string>(StringComparer.Ordinal);
        var consulta = endereco.Query;
        if (consulta.StartsWith('?')) consulta = consulta[1..];
        if (consulta.Length == 0) return campos;
        foreach (var trecho in consulta.Split('&'))
        {
            var corte = trecho.IndexOf('=', StringComparison.Ordinal);
            // A piece with no "=" becomes a name with an empty value. For example, "code&state=x"
            // gives code = "" and state = "x". Codigo then rejects the empty code.
            var nome = Uri.UnescapeDataString(corte < 0 ? trecho : trecho[..corte]);
            var valor = Uri.UnescapeDataString(corte < 0 ? string.Empty : trecho[(corte + 1)..]);
            campos.TryAdd(nome, valor);
        }
        return campos;
    }

    private static string Aleatorio(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));
}
