/*
 * Reads the Portal's project list, a JSON array of {"chave","nome"}, and gives the text shown when
 * the list could not be read. A list that is not an array, or an item without a key or a name, is
 * unreadable and throws JsonException, as the caller expects.
 */
using System.Globalization;
using System.Text.Json;

namespace Talritro.Base;

/// <summary>A lista de projetos que o Portal devolve.</summary>
public static class ListaDeProjetos
{
    public static IReadOnlyList<ProjetoDoApp> Ler(string json)
    {
        var lista = JsonSerializer.Deserialize<List<ProjetoDoApp?>>(json)
            ?? throw new JsonException("A lista de projetos veio vazia.");
        var projetos = new List<ProjetoDoApp>(lista.Count);
        foreach (var projeto in lista)
        {
            if (projeto is null || string.IsNullOrEmpty(projeto.Chave) || string.IsNullOrEmpty(projeto.Nome))
                throw new JsonException("Um projeto veio sem chave ou sem nome.");
            projetos.Add(projeto);
        }
        return projetos;
    }

    /// <summary>O aviso de quando o Portal não deu a lista.</summary>
    public static string FalhaDoPortal(int codigo) =>
        "Não foi possível ler os projetos do Portal (" + codigo.ToString(CultureInfo.InvariantCulture) + ").";
}
