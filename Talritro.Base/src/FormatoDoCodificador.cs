/*
 * Fixed output settings for the AAC encoder and the M4A file: 48 kHz, stereo, 16-bit input at 96
 * kbps, plus the rates and bitrates it accepts.
 */
namespace Talritro.Base;

/// <summary>
/// O áudio que entra no codificador AAC e o que sai no arquivo M4A: taxa,
/// canais, bits por amostra e a taxa de bits em bytes por segundo, com as
/// taxas e as taxas de bits que o codificador aceita.
/// </summary>
public static class FormatoDoCodificador
{
    public const int Taxa = 48_000;
    public const uint Canais = 2;
    public const uint BitsPorAmostra = 16;

    /// <summary>96 kbps.</summary>
    public const uint BytesPorSegundo = 12_000;

    public const int IndiceDoTipoDeEntrada = 15;
    public const int IndiceDoTipoDeSaida = 16;

    public static IReadOnlyList<int> TaxasAceitas { get; } = [44_100, 48_000];

    /// <summary>
    /// In bits per second these are 96, 128, 160 and 192 kbps, since each value is multiplied by 8.
    /// </summary>
    public static IReadOnlyList<uint> BytesPorSegundoAceitos { get; } = [12_000, 16_000, 20_000, 24_000];
}
