/*
 * Holds the settings the Portal sends with each session for this app, as its JSON names them: the
 * days a sent recording is kept on the computer and the lowest version the Portal still takes.
 */
using System.Text.Json.Serialization;

namespace Talritro.Base.Gerado;

/// <summary>A configuração do Talritro que vem do Portal junto com a sessão.</summary>
public sealed class ConfiguracaoDoTalritro
{
    /// <summary>Por quantos dias uma gravação enviada fica neste computador; sem valor, para sempre.</summary>
    [JsonPropertyName("diasDeGuarda")]
    public int? DiasDeGuarda { get; init; }

    /// <summary>A versão mais antiga que o Portal ainda aceita; sem valor, todas.</summary>
    [JsonPropertyName("versaoMinima")]
    public string? VersaoMinima { get; init; }
}
