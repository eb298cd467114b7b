/*
 * Holds one project read from JSON through its constructor, immutable, with value equality on key
 * and name.
 */
using System.Text.Json.Serialization;

namespace Talritro.Base;

/// <summary>Um projeto, do jeito que o JSON entrega.</summary>
public sealed class ProjetoDoApp : IEquatable<ProjetoDoApp>
{
    [JsonConstructor]
    public ProjetoDoApp(string chave, string nome)
    {
        Chave = chave;
        Nome = nome;
    }

    [JsonPropertyName("chave")]
    public string Chave { get; }

    [JsonPropertyName("nome")]
    public string Nome { get; }

    /// <summary>
    /// Both fields are compared ordinally, so equal keys with different names are unequal;
    /// GetHashCode combines the same two fields to stay consistent.
    /// </summary>
    public bool Equals(ProjetoDoApp? outro) =>
        outro is not null && Chave == outro.Chave && Nome == outro.Nome;

    public override bool Equals(object? obj) => Equals(obj as ProjetoDoApp);

    public override int GetHashCode() => HashCode.Combine(Chave, Nome);
}
