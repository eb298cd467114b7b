/*
 * Builds the stereo recording from two independent sources. Each `Receber*` call turns interleaved
 * float frames into mono at the output rate and appends them to that source's list. `Bloco` drains
 * 1024 frames at a time, packing microphone left and computer right as 16-bit little-endian PCM.
 * The microphone sets the pace: a block exists only when it has enough frames, while the computer
 * list is capped and padded with silence. Callers alternate feeding and calling `Bloco` until it
 * returns null.
 */
namespace Talritro.Base;

/// <summary>
/// Junta os dois fluxos de áudio: saída estéreo em PCM de 16 bits, microfone no canal da esquerda,
/// o computador no da direita.
///
/// Cada fluxo que chega é convertido para mono e reamostrado para a taxa de saída. Quando uma fonte
/// troca de taxa, a posição volta a zero, para a conversão nunca misturar amostras de duas taxas.
/// </summary>
public sealed class Misturador
{
    /// <summary>
    /// Each frame takes 4 bytes (two 16-bit channels), so a block is 4096 bytes.
    /// </summary>
    public const int QuadrosPorBloco = 1024;

    private readonly int taxaDeSaida;
    /// <summary>
    /// Known rates start at 0, and `Receber` rejects a rate below 1, so the first call from each
    /// source always goes through the reset.
    /// </summary>
    private int taxaMicrofone;
    private int taxaComputador;
    private double posicaoMicrofone;
    private double posicaoComputador;
    private readonly List<float> microfone = new();
    private readonly List<float> computador = new();
    /// <summary>
    /// Mono samples at the source's rate that interpolation has not consumed yet. They are placed
    /// in front of the next call's samples.
    /// </summary>
    private readonly List<float> sobraMicrofone = new();
    private readonly List<float> sobraComputador = new();

    public Misturador(int taxaDeSaida) => this.taxaDeSaida = taxaDeSaida;

    public void ReceberMicrofone(ReadOnlySpan<float> intercalado, int canais, int taxa)
        => Receber(this.microfone, this.sobraMicrofone, ref this.taxaMicrofone, ref this.posicaoMicrofone, intercalado, canais, taxa);

    public void ReceberComputador(ReadOnlySpan<float> intercalado, int canais, int taxa)
    {
        Receber(this.computador, this.sobraComputador, ref this.taxaComputador, ref this.posicaoComputador, intercalado, canais, taxa);

        // O buffer do computador não pode crescer sem ser consumido: fica limitado a um segundo de áudio.
        if (this.computador.Count > this.taxaDeSaida)
        {
            // Drops the oldest samples and keeps the newest `taxaDeSaida`. Example: at 48000 Hz
            // with 50000 samples queued, the first 2000 are removed.
            this.computador.RemoveRange(0, this.computador.Count - this.taxaDeSaida);
        }
    }

    /// <summary>
    /// O próximo bloco completo na ordem da gravação, ou nulo se ainda faltam quadros do microfone.
    /// Onde o computador não trouxe quadros, o canal dele vai em silêncio.
    /// </summary>
    public byte[] Bloco()
    {
        if (this.microfone.Count < QuadrosPorBloco)
        {
            return null;
        }

        byte[] bloco = new byte[QuadrosPorBloco * 4];

        for (int quadro = 0; quadro < QuadrosPorBloco; quadro++)
        {
            Escrever(bloco, quadro * 4, this.microfone[quadro]);
            // Computer frames missing at this position become 0, that is, silence on the right
            // channel.
            float computador = quadro < this.computador.Count ? this.computador[quadro] : 0f;
            Escrever(bloco, quadro * 4 + 2, computador);
        }

        this.microfone.RemoveRange(0, QuadrosPorBloco);

        // When fewer than a block's worth are queued, all of them were just used, so the list is
        // emptied.
        if (this.computador.Count >= QuadrosPorBloco)
        {
            this.computador.RemoveRange(0, QuadrosPorBloco);
        }
        else
        {
            this.computador.Clear();
        }

        return bloco;
    }

    private void Receber(List<float> destino, List<float> sobra, ref int taxaConhecida, ref double posicao, ReadOnlySpan<float> intercalado, int canais, int taxa)
    {
        // Invalid input is ignored, and the integer division below drops a trailing partial frame.
        if (canais < 1 || taxa < 1 || intercalado.Length < canais)
        {
            return;
        }

        if (taxaConhecida != taxa)
        {
            // A mesma fonte trocou de taxa (ex.: outro dispositivo padrão). Reinicia sem misturar amostras.
            taxaConhecida = taxa;
            posicao = 0;
            sobra.Clear();
        }

        int quadros = intercalado.Length / canais;
        float[] mono = new float[sobra.Count + quadros];

        for (int i = 0; i < sobra.Count; i++)
        {
            mono[i] = sobra[i];
        }

        for (int quadro = 0; quadro < quadros; quadro++)
        {
            float soma = 0f;

            for (int canal = 0; canal < canais; canal++)
            {
                soma += intercalado[quadro * canais + canal];
            }

            // The channels are averaged, not summed, so downmixing stays in the -1 to 1 range.
            mono[sobra.Count + quadro] = soma / canais;
        }

        sobra.Clear();

        // At the output rate, samples pass through unchanged; `sobra` was already cleared, so
        // nothing carries over.
        if (taxa == this.taxaDeSaida)
        {
            destino.AddRange(mono);
            return;
        }

        // Source samples advanced per output sample. Example: 44100 into 48000 gives 0.91875, so
        // more samples come out than go in.
        double passo = taxa / (double)this.taxaDeSaida;

        // Each output interpolates linearly between `mono[anterior]` and the next sample, so the
        // loop stops while that neighbour still exists.
        while (posicao + 1 < mono.Length)
        {
            int anterior = (int)posicao;
            double fracao = posicao - anterior;
            destino.Add((float)(mono[anterior] * (1 - fracao) + mono[anterior + 1] * fracao));
            posicao += passo;
        }

        // O que a interpolação ainda não usou fica para a próxima chamada, para não criar uma
        // descontinuidade a cada bloco recebido.
        int primeiro = (int)posicao;

        if (primeiro < 0)
        {
            primeiro = 0;
        }

        for (int i = primeiro; i < mono.Length; i++)
        {
            sobra.Add(mono[i]);
        }

        posicao -= primeiro;
    }

    private static void Escrever(byte[] destino, int inicio, float amostra)
    {
        // Clamps, scales to ±32767 and rounds to even at halves. Example: 0.5 gives 16383.5, which
        // becomes 16384 and is written low byte first as 0x00, 0x40.
        short valor = (short)Math.Round(Math.Clamp(amostra, -1f, 1f) * 32767);
        destino[inicio] = (byte)valor;
        destino[inicio + 1] = (byte)(valor >> 8);
    }
}
