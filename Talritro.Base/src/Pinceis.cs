/*
 * Reads the brand tokens from a JSON resource embedded in the assembly and returns theme colours
 * as hex strings and border radii in px. Each public call opens and parses the resource anew
 * through Abrir and disposes it on return. Usadas lists the keys every theme must provide, and
 * Chave turns such a key into the PascalCase name used for a brush.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Talritro.Base;

/// <summary>
/// Onde o JSON da marca devolve as cores e os raios, prontos para os pincéis.
/// </summary>
public static class Pinceis
{
    /// <summary>O pincel que cada tema usa, por chave do JSON.</summary>
    public static IReadOnlyList<string> Usadas { get; } =
    [
        "fundo", "superficie", "texto", "suave", "terciario",
        "marca", "borda", "divisor", "hover", "controle",
        "acento", "erro", "erro-fundo", "erro-vivo", "sucesso-vivo",
    ];

    /// <summary>A chave do JSON, como o WPF casa pincéis: "erro-fundo" vira "ErroFundo".</summary>
    public static string Chave(string nome)
    {
        var saida = new StringBuilder(nome.Length);
        var comeco = true;
        // For "erro-vivo": 'e' is uppercased, "rro" is copied, the hyphen is dropped and marks the
        // next letter, and 'v' is uppercased, giving "ErroVivo"; repeated or trailing hyphens
        // vanish and an empty name gives "".
        foreach (var letra in nome)
        {
            if (letra == '-')
            {
                comeco = true;
                continue;
            }
            saida.Append(comeco ? char.ToUpperInvariant(letra) : letra);
            comeco = false;
        }
        return saida.ToString();
    }

    /// <summary>
    /// As cores de um tema em hexadecimal, por chave do JSON na ordem do <see cref="Usadas"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Cores(bool escuro)
    {
        using var documento = Abrir();
        var tema = documento.RootElement.GetProperty(escuro ? "escuro" : "claro");
        var cores = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var nome in Usadas)
        {
            // A missing key makes GetProperty throw; a null or empty hex instead raises the
            // brand-missing error below.
            var hex = tema.GetProperty(nome).GetProperty("hex").GetString();
            if (string.IsNullOrEmpty(hex))
            {
                throw new InvalidOperationException("A marca do Talritro Gantt não está no app.");
            }
            cores[nome] = hex;
        }
        return cores;
    }

    /// <summary>O raio de uma borda, em px.</summary>
    public static int Raio(string nome)
    {
        using var documento = Abrir();
        // GetInt32 throws when the radius is missing or is not a whole number, such as 12.5.
        return documento.RootElement.GetProperty("raio").GetProperty(nome).GetInt32();
    }

    /// <summary>A marca vive dentro do pacote, embutida como recurso.</summary>
    internal static JsonDocument Abrir()
    {
        const string recurso = "Talritro.Base.tokens.json";
        // The name must match the embedded resource exactly; null means it was not embedded.
        using var origem = typeof(Pinceis).Assembly.GetManifestResourceStream(recurso);
        if (origem is null)
        {
            throw new InvalidOperationException("A marca do Talritro Gantt não está no app.");
        }
        using var leitor = new StreamReader(origem, Encoding.UTF8);
        // The caller owns and disposes the returned document; the streams are closed here once
        // ReadToEnd has copied the text.
        return JsonDocument.Parse(leitor.ReadToEnd());
    }
}
