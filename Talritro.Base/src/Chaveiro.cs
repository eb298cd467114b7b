using System.Security.Cryptography;

namespace Talritro.Base;

/// <summary>
/// A lógica pura do chaveiro: a resolução da chave entre o que o aparelho guarda e o que já
/// cifra gravações em arquivo.
/// </summary>
public static class Chaveiro
{
    /// <summary>O tamanho em bytes da chave AES-256.</summary>
    public const int Tamanho = 32;

    /// <summary>
    /// A chave guardada, se tiver o tamanho certo; nenhuma, se já houver gravações cifradas;
    /// senão, a nova que <paramref name="gerar"/> der, se tiver o tamanho certo.
    /// </summary>
    public static byte[]? Resolver(byte[]? guardada, bool temCifradas, Func<byte[]> gerar) =>
        guardada is { Length: Tamanho } ? guardada
        : temCifradas ? null
        : gerar() is var nova && nova.Length == Tamanho ? nova
        : null;
}
