/*
 * Keeps the account's, the app's and the project's preferences in one JSON object in one file.
 * Each change rewrites the whole file; a file that is missing or does not read counts as empty. A
 * null value removes the name from the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talritro.Base;

/// <summary>As preferências deste computador, num arquivo JSON só.</summary>
public sealed class Preferencias : IPreferenciasDaConta, IPreferenciasDoApp, IPreferenciaDoProjeto
{
    private readonly string caminho;
    private readonly JsonObject valores;
    private readonly object trava = new();

    public Preferencias(string caminho)
    {
        this.caminho = caminho;
        try { valores = JsonNode.Parse(File.ReadAllText(caminho)) as JsonObject ?? new JsonObject(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { valores = new JsonObject(); }
    }

    public string Nome { get => Texto("nome"); set => Definir("nome", value); }
    public string Portal { get => Texto("portal"); set => Definir("portal", value); }
    public string Usuario { get => Texto("usuario"); set => Definir("usuario", value); }

    public bool? Ler(string nome)
    {
        lock (trava) return valores[nome] is JsonValue valor && valor.TryGetValue<bool>(out var sim) ? sim : null;
    }

    public void Gravar(string nome, bool valor) => Definir(nome, JsonValue.Create(valor));

    string IPreferenciaDoProjeto.Ler() => Texto("projeto");

    public void Guardar(string valor) => Definir("projeto", valor);

    private string Texto(string nome)
    {
        lock (trava) return valores[nome] is JsonValue valor && valor.TryGetValue<string>(out var texto) ? texto : null!;
    }

    private void Definir(string nome, JsonNode? valor)
    {
        lock (trava)
        {
            if (valor is null) valores.Remove(nome);
            else valores[nome] = valor;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
            File.WriteAllText(caminho, valores.ToJsonString());
        }
    }
}
