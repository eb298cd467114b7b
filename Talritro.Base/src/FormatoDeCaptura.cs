/*
 * Parses the device's little-endian wave format bytes into sample rate, channel count and whether
 * the samples are floating point, and returns null for anything it will not record. It also builds
 * a fixed 48 kHz stereo 16-bit format and chooses where the computer audio format comes from. The
 * constants give the audio client its flags and buffer length.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Talritro.Base;

/// <summary>
/// A forma do áudio que a captura entrega, lida dos bytes do formato do
/// dispositivo.
///
/// O escritor do M4A começa o arquivo por essa forma, então ela tem de ser a do
/// áudio de verdade: uma taxa ou um número de canais errados fazem o tempo da
/// gravação sair errado.
///
/// Aceita PCM de 16 bits e ponto flutuante, também na forma extensível, em que
/// o subtipo decide.
/// </summary>
public readonly record struct FormatoDeCaptura(int Taxa, int Canais, bool Flutuante)
{
    /// <summary>
    /// Os 18 bytes fixos da forma de um dispositivo de áudio: formato, canais,
    /// taxa, bytes por segundo, alinhamento, bits e o tamanho do complemento.
    /// </summary>
    public const int TamanhoBasico = 18;

    /// <summary>
    /// Os 22 bytes que a forma extensível acrescenta: bits válidos por amostra,
    /// máscara de canais e subtipo.
    /// </summary>
    public const int TamanhoDoComplemento = 22;

    /// <summary>
    /// As opções do cliente de áudio para converter para PCM com a reamostragem
    /// de qualidade padrão.
    /// </summary>
    public const uint ConverterPcm = 0x8800_0000u;

    /// <summary>500 ms em unidades de 100 ns.</summary>
    public const long DuracaoDoBuffer = 5_000_000L;

    /// <summary>
    /// Format tags read from the first two bytes. With the extensible tag, the real kind comes from
    /// the subtype GUID that follows the basic header.
    /// </summary>
    private const int Pcm = 1;
    private const int PontoFlutuante = 3;
    private const int Extensivel = 0xFFFE;
    private static readonly Guid SubtipoPcm = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtipoFlutuante = new("00000003-0000-0010-8000-00AA00389B71");

    /// <summary>Taxa em hertz.</summary>
    public int Taxa { get; init; } = Taxa;

    /// <summary>Quantos canais há.</summary>
    public int Canais { get; init; } = Canais;

    /// <summary>Se as amostras são de ponto flutuante; o que não for isso é de inteiro.</summary>
    public bool Flutuante { get; init; } = Flutuante;

    /// <summary>
    /// Lê os bytes do formato como o dispositivo os entrega.
    ///
    /// Na forma extensível o que manda é o subtipo. O que não for ponto
    /// flutuante só é aceito como PCM de 16 bits.
    /// </summary>
    public static FormatoDeCaptura? Ler(ReadOnlySpan<byte> bytes)
    {
        // Anything shorter than the 18-byte header cannot be read and is rejected instead of
        // throwing.
        if (bytes.Length < TamanhoBasico)
            return null;
        // Field offsets in the header are: tag at 0, channels at 2, rate at 4, bits per sample at
        // 14 and extension size at 16. Bytes per second (8) and block align (12) are skipped.
        var etiqueta = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        var canais = BinaryPrimitives.ReadInt16LittleEndian(bytes[2..]);
        var taxa = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        var bits = BinaryPrimitives.ReadInt16LittleEndian(bytes[14..]);
        int tamanho = BinaryPrimitives.ReadInt16LittleEndian(bytes[16..]);

        // A zero or negative rate or channel count would break the duration the M4A writer
        // derives, so it is rejected here.
        if (canais <= 0 || taxa <= 0)
            return null;

        bool flutuante;
        if (etiqueta == PontoFlutuante)
            flutuante = true;
        else if (etiqueta == Pcm)
            flutuante = false;
        else if (etiqueta == Extensivel && tamanho >= TamanhoDoComplemento && bytes.Length >= TamanhoBasico + TamanhoDoComplemento)
        {
            // The subtype starts at offset 24: the 18-byte header, then 2 bytes of valid bits and
            // 4 bytes of channel mask.
            var subtipo = new Guid(bytes.Slice(TamanhoBasico + 6, 16));
            flutuante = subtipo == SubtipoFlutuante;
            if (!flutuante && subtipo != SubtipoPcm)
                return null;
        }
        else
            return null;

        // Integer audio must be 16 bits, and float is accepted at any width. For example, a 24-bit
        // PCM device gives null. For the extensible form, this checks the container bits from the
        // basic header, not the valid-bits field.
        if (!flutuante && bits != 16)
            return null;

        return new FormatoDeCaptura(taxa, canais, flutuante);
    }

    /// <summary>
    /// O formato fixo: 48 kHz, estéreo, PCM de 16 bits, nos 18 bytes da forma
    /// básica.
    /// </summary>
    public static byte[] Fixo()
    {
        // The array starts zeroed, so the extension size at offset 16 stays 0.
        var bytes = new byte[TamanhoBasico];
        BinaryPrimitives.WriteInt16LittleEndian(bytes, Pcm);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(2), 2);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 48_000);
        // Bytes per second is 48 000 × 2 channels × 2 bytes = 192 000, and the block align of 4 is
        // one stereo 16-bit frame.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), 48_000 * 4);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(12), 4);
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(14), 16);
        return bytes;
    }

    /// <summary>A origem do áudio do computador numa gravação, dados os captadores que abriram.</summary>
    public static OrigemDoFormato Escolher(bool comMistura, bool loopback)
    {
        // A mixed capture takes precedence. Loopback alone falls back to the fixed format, and
        // with neither there is no computer audio.
        if (comMistura)
            return OrigemDoFormato.Mistura;
        if (loopback)
            return OrigemDoFormato.Fixo;
        return OrigemDoFormato.Nenhum;
    }
}
