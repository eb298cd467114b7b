/*
 * Opens the brand tokens for callers that read more than the colours and radii: the same embedded
 * resource Pinceis reads. The caller disposes the document.
 */
using System.Text.Json;

namespace Talritro.Base;

/// <summary>Os tokens da marca, inteiros.</summary>
public static class Tema
{
    public static JsonDocument Tokens() => Pinceis.Abrir();
}
