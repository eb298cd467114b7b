/*
 * Writes a fragmented MP4 in memory, box by box, all integers big-endian. `Inicio` is emitted once
 * and describes a single AAC track (id 1) with empty sample tables. Each `Fragmento` then wraps
 * exactly one AAC frame in moof + mdat. The decode time and sequence number advance with every
 * fragment, so frames must be passed in order, after `Inicio`, through one instance. `Caixa` adds
 * the size and type header and `Cheia` adds version and flags.
 */
using System.Text;

namespace Talritro.Base;

/// <summary>
/// Monta um M4A fragmentado (MP4 de áudio) a partir de quadros AAC-LC estéreo: um início
/// (ftyp + moov) e, para cada quadro, um fragmento moof + mdat. A escala de tempo é a taxa do áudio.
/// </summary>
public sealed class MontadorDeM4a
{
    /// <summary>Quadros de áudio por amostra AAC.</summary>
    public const int QuadrosPorAmostra = 1024;

    /// <summary>
    /// Written as both the maximum and the average bitrate in the decoder descriptor.
    /// </summary>
    public const int TaxaDeBits = 96000;

    private readonly int taxa;
    private readonly byte[] configuracao;
    /// <summary>
    /// Decode time of the next fragment in units of `taxa`; it grows by 1024 per fragment, while
    /// `sequencia` starts at 1 and grows by 1.
    /// </summary>
    private ulong tempo;
    private int sequencia = 1;

    public MontadorDeM4a(int taxa)
    {
        this.taxa = taxa;
        this.configuracao = Configuracao(taxa, canais: 2);
    }

    public int Taxa => this.taxa;

    /// <summary>O AudioSpecificConfig de AAC-LC.</summary>
    public static byte[] Configuracao(int taxa, int canais)
    {
        // Rates outside the AAC frequency-index table are rejected here, so the constructor throws
        // for them before any box is built.
        int indice = taxa switch
        {
            96000 => 0,
            88200 => 1,
            64000 => 2,
            48000 => 3,
            44100 => 4,
            32000 => 5,
            24000 => 6,
            22050 => 7,
            16000 => 8,
            12000 => 9,
            11025 => 10,
            8000 => 11,
            _ => throw new FalhaDeGravacao("O áudio não tem uma taxa que o formato aceita."),
        };

        int audioObjectType = 2; // AAC-LC
        // Bit layout: 5 bits of object type, 4 of frequency index, 4 of channels, 3 zero bits.
        // Example: 48000 Hz stereo gives 4096 + 384 + 16 = 0x1190, written as bytes 0x11, 0x90.
        int valor = audioObjectType << 11 | indice << 7 | canais << 3;

        return new[] { (byte)(valor >> 8), (byte)valor };
    }

    public byte[] Inicio() => Juntar(Ftyp(), this.Moov());

    public byte[] Fragmento(byte[] quadro)
    {
        // O primeiro moof só mede o tamanho; o segundo leva o deslocamento real até os dados do mdat.
        byte[] fragmento = this.Moof(quadro.Length, 0);
        // With base-is-moof, the offset counts from the start of the moof, so it equals the moof
        // size plus the 8-byte mdat header. The size does not change between the two calls because
        // the offset is always 4 bytes.
        fragmento = this.Moof(quadro.Length, fragmento.Length + 8);

        byte[] bytes = Juntar(fragmento, Caixa("mdat", quadro));

        this.sequencia += 1;
        this.tempo += QuadrosPorAmostra;

        return bytes;
    }

    private byte[] Moof(int tamanho, int deslocamento)
    {
        // default-base-is-moof, com duração, tamanho e flags padrão da amostra.
        byte[] tfhd = Caixa("tfhd", Cheia(0, 0x020038, Juntar(U32(1), U32(QuadrosPorAmostra), U32((uint)tamanho), U32(0))));
        // Version 1 stores the base decode time as 64 bits, so `tempo` cannot wrap in a long
        // recording.
        byte[] tfdt = Caixa("tfdt", Cheia(1, 0, U64(this.tempo)));
        // Flag 1 means a data offset is present; there is one sample, and its size and duration
        // come from the tfhd defaults.
        byte[] trun = Caixa("trun", Cheia(0, 1, Juntar(U32(1), U32((uint)deslocamento))));
        byte[] traf = Caixa("traf", Juntar(tfhd, tfdt, trun));
        byte[] mfhd = Caixa("mfhd", Cheia(0, 0, U32((uint)this.sequencia)));

        return Caixa("moof", Juntar(mfhd, traf));
    }

    private byte[] Moov()
    {
        // Timescale is `taxa` and duration 0, since the samples live only in fragments; next track
        // id 2 follows the only track.
        byte[] mvhd = Caixa("mvhd", Cheia(0, 0, Juntar(
            U32(0), U32(0), U32((uint)this.taxa), U32(0),
            U32(0x10000), U16(0x100), U16(0), U32(0), U32(0),
            Matriz(), new byte[24], U32(2))));

        // Track id 1 here must match the id in trex and tfhd, or the fragments do not belong to
        // this track.
        byte[] tkhd = Caixa("tkhd", Cheia(0, 7, Juntar(
            U32(0), U32(0), U32(1), U32(0), U32(0), U32(0), U32(0),
            U16(0), U16(0), U16(0x100), U16(0),
            Matriz(), U32(0), U32(0))));

        byte[] mdhd = Caixa("mdhd", Cheia(0, 0, Juntar(U32(0), U32(0), U32((uint)this.taxa), U32(0), U16(0x55C4), U16(0))));
        byte[] hdlr = Caixa("hdlr", Cheia(0, 0, Juntar(U32(0), Ascii("soun"), new byte[12], Encoding.ASCII.GetBytes("SoundHandler\0"))));
        byte[] smhd = Caixa("smhd", Cheia(0, 0, Juntar(U16(0), U16(0))));
        byte[] url = Caixa("url ", Cheia(0, 1, Array.Empty<byte>()));
        byte[] dref = Caixa("dref", Cheia(0, 0, Juntar(U32(1), url)));
        byte[] dinf = Caixa("dinf", dref);

        byte[] stsd = Caixa("stsd", Cheia(0, 0, Juntar(U32(1), this.Mp4a())));
        // The sample tables stay empty because every sample is carried in the fragments.
        byte[] stts = Caixa("stts", Cheia(0, 0, U32(0)));
        byte[] stsc = Caixa("stsc", Cheia(0, 0, U32(0)));
        byte[] stsz = Caixa("stsz", Cheia(0, 0, Juntar(U32(0), U32(0))));
        byte[] stco = Caixa("stco", Cheia(0, 0, U32(0)));
        byte[] stbl = Caixa("stbl", Juntar(stsd, stts, stsc, stsz, stco));

        byte[] minf = Caixa("minf", Juntar(smhd, dinf, stbl));
        byte[] mdia = Caixa("mdia", Juntar(mdhd, hdlr, minf));
        byte[] trak = Caixa("trak", Juntar(tkhd, mdia));

        // Defaults for track 1: sample description 1 and 1024 frames per sample.
        byte[] trex = Caixa("trex", Cheia(0, 0, Juntar(U32(1), U32(1), U32(QuadrosPorAmostra), U32(0), U32(0))));
        byte[] mvex = Caixa("mvex", trex);

        return Caixa("moov", Juntar(mvhd, trak, mvex));
    }

    private byte[] Mp4a()
    {
        // Decoder-specific descriptor: tag 5, a one-byte length, then the 2-byte config, 4 bytes
        // in total.
        byte[] especifico = Juntar(new byte[] { 5, (byte)this.configuracao.Length }, this.configuracao);

        byte[] decodificador = new byte[15];
        decodificador[0] = 4;
        // 13 bytes of fixed fields follow the tag and length byte, plus the specific descriptor.
        // Example: 13 + 4 = 17.
        decodificador[1] = (byte)(13 + especifico.Length);
        decodificador[2] = 0x40; // áudio MPEG-4
        decodificador[3] = 0x15; // fluxo de áudio
        EscreverU32(decodificador, 7, TaxaDeBits);
        EscreverU32(decodificador, 11, TaxaDeBits);
        decodificador = Juntar(decodificador, especifico);

        byte[] sincronia = { 6, 1, 2 };
        // The 3 extra bytes are the 2-byte ES id and the flags byte after the tag and length.
        // Example: 3 + 19 + 3 = 25.
        int tamanhoDoDescritor = 3 + decodificador.Length + sincronia.Length;
        byte[] descritor = Juntar(new byte[] { 3, (byte)tamanhoDoDescritor, 0, 0, 0 }, decodificador, sincronia);
        byte[] esds = Caixa("esds", Cheia(0, 0, descritor));

        // Audio sample entry: reserved bytes, data reference 1, 2 channels, 16-bit samples, and
        // the rate in 16.16 fixed point, followed by esds.
        byte[] entrada = Juntar(
            new byte[6],
            U16(1),
            U16(0),
            U16(0),
            U32(0),
            U16(2),
            U16(16),
            U16(0),
            U16(0),
            U32((uint)(this.taxa << 16)),
            esds);

        return Caixa("mp4a", entrada);
    }

    /// <summary>
    /// Major brand "M4A ", minor version 0, then the compatible brands.
    /// </summary>
    private static byte[] Ftyp() => Caixa("ftyp", Juntar(Ascii("M4A "), U32(0), Ascii("M4A "), Ascii("mp42"), Ascii("isom")));

    private static byte[] Matriz()
        => Juntar(U32(0x10000), U32(0), U32(0), U32(0), U32(0x10000), U32(0), U32(0), U32(0), U32(0x40000000));

    /// <summary>
    /// Prepends the version byte and the 24-bit flags, high byte first.
    /// </summary>
    private static byte[] Cheia(byte versao, uint flags, byte[] corpo)
    {
        byte[] caixa = new byte[4 + corpo.Length];
        caixa[0] = versao;
        caixa[1] = (byte)(flags >> 16);
        caixa[2] = (byte)(flags >> 8);
        caixa[3] = (byte)flags;
        corpo.CopyTo(caixa, 4);
        return caixa;
    }

    private static byte[] Caixa(string tipo, byte[] corpo)
    {
        // The size written at the start counts the 8-byte header plus the body.
        byte[] caixa = new byte[8 + corpo.Length];
        EscreverU32(caixa, 0, (uint)caixa.Length);
        Encoding.ASCII.GetBytes(tipo).CopyTo(caixa, 4);
        corpo.CopyTo(caixa, 8);
        return caixa;
    }

    private static byte[] U16(ushort valor) => new[] { (byte)(valor >> 8), (byte)valor };

    private static byte[] U32(uint valor)
    {
        byte[] bytes = new byte[4];
        EscreverU32(bytes, 0, valor);
        return bytes;
    }

    /// <summary>
    /// Big-endian: the loop fills from the last byte backwards, shifting out 8 bits at a time.
    /// </summary>
    private static byte[] U64(ulong valor)
    {
        byte[] bytes = new byte[8];

        for (int i = 7; i >= 0; i--)
        {
            bytes[i] = (byte)valor;
            valor >>= 8;
        }

        return bytes;
    }

    private static byte[] Ascii(string texto) => Encoding.ASCII.GetBytes(texto);

    /// <summary>
    /// Concatenates in argument order into one new array sized to the total length.
    /// </summary>
    private static byte[] Juntar(params byte[][] partes)
    {
        int total = 0;

        foreach (byte[] parte in partes)
        {
            total += parte.Length;
        }

        byte[] bytes = new byte[total];
        int posicao = 0;

        foreach (byte[] parte in partes)
        {
            parte.CopyTo(bytes, posicao);
            posicao += parte.Length;
        }

        return bytes;
    }

    private static void EscreverU32(byte[] destino, int inicio, uint valor)
    {
        destino[inicio] = (byte)(valor >> 24);
        destino[inicio + 1] = (byte)(valor >> 16);
        destino[inicio + 2] = (byte)(valor >> 8);
        destino[inicio + 3] = (byte)valor;
    }
}
