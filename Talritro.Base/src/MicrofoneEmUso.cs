/*
 * Returns the names AppsDeReuniao.Nome gives for usage entries still open, merging live session
 * keys with recorded entries.
 */
namespace Talritro.Base;

using System.Collections.Generic;

public static class MicrofoneEmUso
{
    public static IReadOnlyList<string> AppsDeReuniao(IEnumerable<string> sessoesAtivas, IEnumerable<UsoDoMicrofone> registro)
    {
        var fundidas = new List<UsoDoMicrofone>();
        // Start 1 and end 0 make each live session count as open.
        foreach (var chave in sessoesAtivas) fundidas.Add(new UsoDoMicrofone(chave, 1, 0));
        fundidas.AddRange(registro);
        return AppsDeReuniao(fundidas);
    }

    public static IReadOnlyList<string> AppsDeReuniao(IEnumerable<UsoDoMicrofone> usos)
    {
        var aceitos = new List<string>();
        foreach (var uso in usos)
        {
            // Start 5 with end 0 passes; start 5 with end 9 is skipped.
            if (uso.UltimoFim != 0 || uso.UltimoInicio <= 0) continue;
            var app = Talritro.Base.AppsDeReuniao.Nome(uso.Chave);
            // Keys with no name are dropped, and a repeated name keeps its first position.
            if (app is not null && !aceitos.Contains(app)) aceitos.Add(app);
        }
        return aceitos;
    }
}
