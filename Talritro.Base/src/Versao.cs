/*
 * Checks that a Portal version string is well formed and compares versions by their numeric
 * dot-separated parts, to tell whether a published version is newer or the installed one is below
 * a minimum.
 */
namespace Talritro.Base;

/// <summary>
/// Comparação entre versões vindas do Portal e a instalada.
/// </summary>
public static class Versao
{
    /// <summary>
    /// Se o texto é uma versão: partes só de dígitos separadas por ponto,
    /// no máximo quatro partes, cada uma com até 9 dígitos.
    /// </summary>
    public static bool Valida(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
            return false;
        // An empty part fails the check below, so "1..2" and "1." are invalid.
        var partes = texto.Split('.');
        if (partes.Length > 4)
            return false;
        foreach (var parte in partes)
        {
            // Nine digits at most keeps each part within int, so Comparar can parse it.
            if (parte.Length == 0 || parte.Length > 9)
                return false;
            foreach (var ch in parte)
            {
                if (ch is < '0' or > '9')
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Se a versão publicada é mais nova que a instalada.
    /// </summary>
    public static bool MaisNova(string publicada, string instalada) =>
        Comparar(publicada, instalada) > 0;

    /// <summary>
    /// Se a versão atual está abaixo da mínima; sem mínima, nunca está.
    /// </summary>
    public static bool AbaixoDaMinima(string? atual, string? minima) =>
        !string.IsNullOrEmpty(minima) && Comparar(atual!, minima) < 0;

    /// <summary>Compara parte a parte; uma parte que falta ou não é número vale zero.</summary>
    private static int Comparar(string esquerda, string direita)
    {
        var a = esquerda.Split('.');
        var b = direita.Split('.');
        // Missing parts count as zero, so "1.2" equals "1.2.0". Parts compare as numbers, so
        // "1.10" is greater than "1.9".
        var total = Math.Max(a.Length, b.Length);
        for (var i = 0; i < total; i++)
        {
            var x = i < a.Length && int.TryParse(a[i], out var px) ? px : 0;
            var y = i < b.Length && int.TryParse(b[i], out var py) ? py : 0;
            if (x != y)
                return x.CompareTo(y);
        }
        return 0;
    }
}
