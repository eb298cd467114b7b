/*
 * Lets the second of two callers, on any threads, proceed; Interlocked makes the count atomic, and
 * a third or later call also gets false.
 */
namespace Talritro.Base;

/// <summary>
/// Um encontro de duas partes que chegam em qualquer ordem: só a segunda a
/// chegar segue adiante.
/// </summary>
public sealed class EncontroDaAtivacao
{
    private int chegadas;

    /// <summary>
    /// Marca uma chegada. Verdadeiro só para a segunda.
    /// </summary>
    public bool Chegar()
        => Interlocked.Increment(ref chegadas) == 2;
}
