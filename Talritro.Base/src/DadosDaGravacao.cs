/*
 * Models a recording and its upload to the portal. DadosDaGravacao holds the recording's id,
 * origin, times, upload status, target portal and app, and project, and JsonDaGravacao turns it
 * into JSON and back. EnvioDaGravacao stores the upload status as a code and maps it to the
 * SituacaoDoEnvio that the app shows. Gravacao pairs the data with the audio size in bytes and
 * derives the displayed status, duration, portal address, expiry, size text and title.
 */
namespace Talritro.Base;

using System.Text.Json.Serialization;

using Talritro.Base.Gerado;

/// <summary>
/// O estado do envio de uma Gravação ao Talritro Online.
/// <c>Situacao</c> é o código guardado, e <c>Visao</c> é a situação que o app mostra.
/// </summary>
public sealed class EnvioDaGravacao(CodigoDoEnvio situacao, string? motivo = null,
        Guid? idNoPortal = null, DateTimeOffset? enviadaEm = null)
{
    [JsonPropertyName("situacao")] public CodigoDoEnvio Situacao { get; } = situacao;
    [JsonPropertyName("motivo")] public string? Motivo { get; } = motivo;

    // O Id que a Gravação ganhou no Portal quando foi enviada; é com ele que o navegador a abre.
    [JsonPropertyName("idNoPortal")] public Guid? IdNoPortal { get; } = idNoPortal;

    // O instante em que foi enviada. Gravações que não o têm contam a partir do fim da gravação.
    [JsonPropertyName("enviadaEm")] public DateTimeOffset? EnviadaEm { get; } = enviadaEm;

    /// <summary>
    /// Any code not listed above is shown as ForaDoPortal.
    /// </summary>
    public SituacaoDoEnvio Visao => Situacao switch
    {
        CodigoDoEnvio.aguardando => SituacaoDoEnvio.Aguardando,
        CodigoDoEnvio.enviando => SituacaoDoEnvio.Enviando,
        CodigoDoEnvio.enviada => SituacaoDoEnvio.Enviada,
        CodigoDoEnvio.falhou => SituacaoDoEnvio.Falhou,
        CodigoDoEnvio.apagada => SituacaoDoEnvio.ApagadaNoPortal,
        _ => SituacaoDoEnvio.ForaDoPortal,
    };

    /// <summary>O texto de cada situação do envio.</summary>
    public static string Texto(SituacaoDoEnvio situacao) => situacao switch
    {
        SituacaoDoEnvio.Aguardando => "Aguardando envio",
        SituacaoDoEnvio.Enviando => "Enviando",
        SituacaoDoEnvio.Enviada => "Enviada",
        SituacaoDoEnvio.Falhou => "Falhou",
        SituacaoDoEnvio.ApagadaNoPortal => "Apagada no Portal",
        _ => "Fora do Portal",
    };
}

/// <summary>
/// O que uma Gravação é, guardado junto dela.
/// </summary>
public sealed class DadosDaGravacao(Guid id, string origem, DateTimeOffset inicio, DateTimeOffset? fim,
        EnvioDaGravacao? envio = null, string? portal = null, string? app = null, ProjetoDoApp? projeto = null)
{
    [JsonPropertyName("id")] public Guid Id { get; } = id;
    [JsonPropertyName("origem")] public string Origem { get; } = origem;
    [JsonPropertyName("inicio")] public DateTimeOffset Inicio { get; } = inicio;
    /// <summary>
    /// Fim, Envio and Projeto can be changed in place. The other properties are fixed at
    /// construction, and ComEnvio copies them.
    /// </summary>
    [JsonPropertyName("fim")] public DateTimeOffset? Fim { get; set; } = fim;
    [JsonPropertyName("envio")] public EnvioDaGravacao? Envio { get; set; } = envio;

    // Para qual portal o envio vai, e o app daquele portal.
    [JsonPropertyName("portal")] public string? Portal { get; } = portal;
    [JsonPropertyName("app")] public string? App { get; } = app;

    [JsonPropertyName("projeto")] public ProjetoDoApp? Projeto { get; set; } = projeto;

    /// <summary>A mesma Gravação com o envio trocado; o resto não muda.</summary>
    public DadosDaGravacao ComEnvio(EnvioDaGravacao? envio) => new(Id, Origem, Inicio, Fim, envio, Portal, App, Projeto);
}

/// <summary>
/// Uma Gravação guardada, com o tamanho do seu áudio.
/// </summary>
public sealed class Gravacao(DadosDaGravacao dados, int tamanho)
{
    public DadosDaGravacao Dados { get; } = dados;
    /// <summary>O tamanho em bytes.</summary>
    public int Tamanho { get; } = tamanho;
    public Guid Id => Dados.Id;
    /// <summary>
    /// A recording with no Envio counts as Aguardando.
    /// </summary>
    public SituacaoDoEnvio Envio => Dados.Envio?.Visao ?? SituacaoDoEnvio.Aguardando;
    /// <summary>
    /// Without Fim, the duration is zero.
    /// </summary>
    public TimeSpan Duracao { get => (Dados.Fim ?? Dados.Inicio) - Dados.Inicio; }
    /// <summary>
    /// The text shows App, not Dados.Origem, and falls back to a fixed text when App is null.
    /// </summary>
    public string Origem => Dados.App ?? "Iniciada no app";

    /// <summary>
    /// Uma Gravação aguardando, que falhou ou fora do Portal pode ganhar um Projeto.
    /// </summary>
    public bool ProjetoMuda => Envio is SituacaoDoEnvio.Aguardando or SituacaoDoEnvio.Falhou or SituacaoDoEnvio.ForaDoPortal;

    /// <summary>
    /// Only a failed upload can be retried.
    /// </summary>
    public bool PodeTentarDeNovo => Envio == SituacaoDoEnvio.Falhou;

    /// <summary>
    /// O endereço da Gravação dentro do Portal, ou nulo quando ela não foi enviada. Usa o Id que
    /// ela ganhou no Portal e, sem ele, o Id da própria Gravação.
    /// </summary>
    public Uri? NoPortal(Uri portal)
    {
        // Every status other than Enviada gets no address.
        if (Envio != SituacaoDoEnvio.Enviada) return null;
        // Trailing slashes are trimmed so the path is joined with a single slash. The D format
        // writes the id as 36 hyphenated characters.
        var endereco = portal.AbsoluteUri.TrimEnd('/');
        var id = Dados.Envio?.IdNoPortal ?? Dados.Id;
        return new Uri($"{endereco}/gravacoes/{id:D}");
    }

    /// <summary>O tamanho em bytes como texto legível.</summary>
    public static string TextoDoTamanho(long bytes)
    {
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // The thresholds are decimal. Math.Round rounds halves to even, so 1500 bytes gives "2 kB"
        // and 2500 bytes also gives "2 kB". A value of 999600 rounds to "1000 kB" because it stays
        // under 1000000.
        if (bytes < 1000) return bytes.ToString(cultura) + " bytes";
        if (bytes < 1_000_000) return Math.Round(bytes / 1000d).ToString("0", cultura) + " kB";
        // With pt-BR formatting, 2340000 gives "2,3 MB" and 1500000000 gives "1,5 GB".
        return bytes >= 1_000_000_000
            ? (bytes / 1_000_000_000d).ToString("0.##", cultura) + " GB"
            : (bytes / 1_000_000d).ToString("0.#", cultura) + " MB";
    }

    /// <summary>
    /// A Gravação não é do Portal dado.
    /// </summary>
    public bool DeOutroPortal(Uri portal) =>
        !string.Equals(Dados.Portal, portal?.AbsoluteUri, StringComparison.Ordinal);

    /// <summary>
    /// A Gravação enviada passou do prazo de dias, contado a partir do envio ou, sem ele, do fim
    /// da gravação.
    /// </summary>
    public bool Venceu(int dias, DateTimeOffset agora)
    {
        // Only sent recordings expire, and zero or negative dias turns expiry off.
        if (Envio != SituacaoDoEnvio.Enviada || dias <= 0) return false;
        var referencia = Dados.Envio?.EnviadaEm ?? Dados.Fim;
        // A recording that has neither EnviadaEm nor Fim never expires. The boundary is inclusive:
        // with dias 30, exactly 30 days after sending counts as expired.
        return referencia is { } enviada && agora - enviada >= TimeSpan.FromDays(dias);
    }

    /// <summary>
    /// Uses local time and the invariant culture, with a 24-hour hour that has no leading zero.
    /// </summary>
    public static string Titulo(DateTimeOffset inicio) =>
        "Gravação de " + inicio.ToLocalTime().ToString("dd/MM/yyyy, H:mm", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Lê e escreve o DadosDaGravacao em JSON. As datas vão em UTC, no formato RFC 3339.
/// </summary>
internal static class JsonDaGravacao
{
    /// <summary>
    /// The options are built once and shared by every read and write.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions Opcoes = Criar();

    internal static byte[] Escrever(DadosDaGravacao dados) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(dados, Opcoes);

    /// <summary>
    /// A JSON null literal produces FalhaDeGravacao instead of returning null.
    /// </summary>
    internal static DadosDaGravacao Ler(byte[] json) =>
        System.Text.Json.JsonSerializer.Deserialize<DadosDaGravacao>(json, Opcoes)
        ?? throw new FalhaDeGravacao("Os dados da gravação não abrem.");

    /// <summary>
    /// On write, null properties are omitted. On read, names match case-insensitively. Enums are
    /// written by name, so a CodigoDoEnvio is stored as its member name.
    /// </summary>
    private static System.Text.Json.JsonSerializerOptions Criar() => new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(), new InstanteJson() },
    };

    private sealed class InstanteJson : System.Text.Json.Serialization.JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// RoundtripKind keeps any offset present in the text.
        /// </summary>
        public override DateTimeOffset Read(
            ref System.Text.Json.Utf8JsonReader leitor, Type tipo, System.Text.Json.JsonSerializerOptions opcoes) =>
            DateTimeOffset.Parse(leitor.GetString() ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

        /// <summary>
        /// The value is always written in UTC with a Z, and fractions of a second are not written.
        /// For example, 12:30:45.9 at -03:00 is written as 15:30:45Z.
        /// </summary>
        public override void Write(
            System.Text.Json.Utf8JsonWriter escritor, DateTimeOffset valor,
            System.Text.Json.JsonSerializerOptions opcoes) =>
            escritor.WriteStringValue(valor.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture));
    }
}
