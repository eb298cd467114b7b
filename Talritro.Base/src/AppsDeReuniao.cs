/*
 * Names the meeting app behind a microphone key: a packaged app's family name, an exe path the
 * consent store writes with '#' for '\', or the path of a process with a live capture session.
 * Only the apps the texts speak of get a name; every other key gives null.
 */
namespace Talritro.Base;

/// <summary>Os apps de reunião que o Talritro reconhece, pelo nome que os textos usam.</summary>
public static class AppsDeReuniao
{
    private static readonly Dictionary<string, string> Nomes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ms-teams"] = "Teams",
        ["teams"] = "Teams",
        ["msteams"] = "Teams",
        ["microsoftteams"] = "Teams",
        ["zoom"] = "Zoom",
        ["zoomvideo"] = "Zoom",
        ["chrome"] = "navegador",
        ["msedge"] = "navegador",
        ["microsoftedge"] = "navegador",
        ["firefox"] = "navegador",
        ["brave"] = "navegador",
        ["opera"] = "navegador",
        ["vivaldi"] = "navegador",
    };

    /// <summary>O nome do app de reunião por trás da chave, ou <see langword="null"/> para outro app.</summary>
    public static string? Nome(string chave)
    {
        // "C:#Program Files#Zoom#bin#Zoom.exe" gives "Zoom"; "MSTeams_8wekyb3d8bbwe" gives
        // "MSTeams"; "Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe" gives "MicrosoftEdge".
        var nome = chave[(chave.LastIndexOfAny(['#', '\\', '/']) + 1)..];
        if (nome.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            nome = nome[..^4];
        else if (nome.IndexOf('_') is > 0 and var corte)
            nome = nome[..corte];
        nome = nome[(nome.LastIndexOf('.') + 1)..];
        return Nomes.GetValueOrDefault(nome);
    }
}
