/*
 * The capture behind ICaptura on Windows, through NAudio's WASAPI: the default microphone and the
 * default output in loopback, each opened in shared mode with FormatoDeCaptura's flags and buffer
 * length, in its mix format (FormatoDeCaptura.Ler) or else the fixed one. The microphone is opened
 * and started through LigacaoDoMicrofone. A worker thread drains both every few milliseconds into
 * a Misturador at the encoder's rate, encodes each block with the AAC encoder and hands each frame
 * to aoQuadro in order. A microphone that goes away is replaced by silence and looked for again
 * every two seconds; the same for the output.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>A captura do microfone e do áudio do computador.</summary>
internal sealed class CapturaDoWindows : ICaptura
{
    const int AcessoNegado = unchecked((int)0x80070005);
    static readonly TimeSpan IntervaloDaProcura = TimeSpan.FromSeconds(2);

    Fonte? microfone;
    Fonte? computador;
    Misturador? misturador;
    CodificadorAac? codificador;
    Thread? fio;
    volatile bool parando;

    public int Taxa { get; private set; }
    public string Falha { get; private set; } = null!;
    public string Aviso { get; private set; } = null!;
    public bool MicrofoneDisponivel => microfone is not null;

    public int Preparar()
    {
        Parar();
        Falha = Aviso = null!;
        microfone = LigarMicrofone(out var negado);
        computador = Fonte.Ligar(DataFlow.Render, loopback: true, out _);
        if (microfone is null && computador is null)
        {
            Falha = FalhaDaCaptura.AoAbrir(false, false, negado)!;
            return Taxa = 0;
        }
        Aviso = FalhaDaCaptura.AvisoAoAbrir(microfone is not null, computador is not null, negado)!;
        misturador = new Misturador(FormatoDoCodificador.Taxa);
        codificador = new CodificadorAac();
        return Taxa = FormatoDoCodificador.Taxa;
    }

    public void Iniciar(Action<byte[]> aoQuadro)
    {
        parando = false;
        fio = new Thread(() => Correr(aoQuadro)) { IsBackground = true, Name = "Captura" };
        fio.Start();
    }

    public void Parar()
    {
        parando = true;
        fio?.Join();
        fio = null;
        microfone?.Dispose();
        computador?.Dispose();
        codificador?.Dispose();
        microfone = computador = null;
        codificador = null;
        misturador = null;
        Taxa = 0;
    }

    static Fonte? LigarMicrofone(out bool negado)
    {
        Fonte? fonte = null;
        var recusado = false;
        LigacaoDoMicrofone.Ligar(
            () => (fonte = Fonte.Abrir(DataFlow.Capture, loopback: false, out recusado)) is not null,
            () => fonte!.Comecar(),
            () =>
            {
                fonte?.Dispose();
                fonte = null;
            });
        negado = recusado;
        return fonte;
    }

    void Correr(Action<byte[]> aoQuadro)
    {
        var procura = DateTime.UtcNow + IntervaloDaProcura;
        try
        {
            while (!parando)
            {
                Thread.Sleep(10);
                computador = Drenar(computador, (amostras, canais, taxa) =>
                {
                    misturador!.ReceberComputador(amostras, canais, taxa);
                    // Without a microphone its side goes silent at the computer's pace, so the
                    // recording still advances.
                    if (microfone is null)
                        misturador.ReceberMicrofone(new float[amostras.Length / canais], 1, taxa);
                });
                microfone = Drenar(microfone, (amostras, canais, taxa) => misturador!.ReceberMicrofone(amostras, canais, taxa));
                if (DateTime.UtcNow >= procura)
                {
                    procura = DateTime.UtcNow + IntervaloDaProcura;
                    microfone ??= LigarMicrofone(out _);
                    computador ??= Fonte.Ligar(DataFlow.Render, loopback: true, out _);
                }
                while (misturador!.Bloco() is { } bloco)
                    foreach (var quadro in codificador!.Codificar(bloco))
                        aoQuadro(quadro);
            }
            foreach (var quadro in codificador!.Terminar())
                aoQuadro(quadro);
        }
        catch (COMException)
        {
            Falha = "A captura do áudio parou.";
        }
    }

    /// <summary>Lê o que a fonte tem; uma fonte que falha some e é procurada de novo.</summary>
    static Fonte? Drenar(Fonte? fonte, Action<float[], int, int> receber)
    {
        if (fonte is null)
            return null;
        try
        {
            fonte.Ler(receber);
            return fonte;
        }
        catch (COMException)
        {
            fonte.Dispose();
            return null;
        }
    }

    /// <summary>Um dispositivo aberto no modo compartilhado, com o formato em que entrega.</summary>
    sealed class Fonte : IDisposable
    {
        readonly MMDevice dispositivo;
        readonly AudioClient cliente;
        readonly FormatoDeCaptura formato;
        readonly AudioCaptureClient leitor;

        Fonte(MMDevice dispositivo, AudioClient cliente, FormatoDeCaptura formato)
        {
            this.dispositivo = dispositivo;
            this.cliente = cliente;
            this.formato = formato;
            leitor = cliente.AudioCaptureClient;
        }

        /// <summary>Abre o dispositivo padrão; <paramref name="negado"/> diz se o Windows recusou.</summary>
        internal static Fonte? Abrir(DataFlow fluxo, bool loopback, out bool negado)
        {
            negado = false;
            MMDevice? dispositivo = null;
            try
            {
                using var enumerador = new MMDeviceEnumerator();
                if (!enumerador.HasDefaultAudioEndpoint(fluxo, Role.Console))
                    return null;
                dispositivo = enumerador.GetDefaultAudioEndpoint(fluxo, Role.Console);
                var cliente = dispositivo.AudioClient;
                var mistura = FormatoDeCaptura.Ler(Bytes(cliente.MixFormat));
                // The device's own mix when it reads; else the fixed format, which the flags convert.
                var usado = FormatoDeCaptura.Escolher(mistura is not null, true) == OrigemDoFormato.Mistura
                    ? cliente.MixFormat
                    : WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, 48_000, 2, 48_000 * 4, 4, 16);
                var bandeiras = (AudioClientStreamFlags)FormatoDeCaptura.ConverterPcm
                    | (loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None);
                cliente.Initialize(AudioClientShareMode.Shared, bandeiras, FormatoDeCaptura.DuracaoDoBuffer, 0, usado, Guid.Empty);
                return new Fonte(dispositivo, cliente, mistura ?? FormatoDeCaptura.Ler(FormatoDeCaptura.Fixo())!.Value);
            }
            catch (COMException ex)
            {
                negado = ex.HResult == AcessoNegado;
                dispositivo?.Dispose();
                return null;
            }
        }

        /// <summary>Abre e já começa.</summary>
        internal static Fonte? Ligar(DataFlow fluxo, bool loopback, out bool negado)
        {
            var fonte = Abrir(fluxo, loopback, out negado);
            if (fonte is not null && !fonte.Comecar())
            {
                fonte.Dispose();
                return null;
            }
            return fonte;
        }

        internal bool Comecar()
        {
            try
            {
                cliente.Start();
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>Os pacotes prontos, como amostras intercaladas de ponto flutuante.</summary>
        internal void Ler(Action<float[], int, int> receber)
        {
            while (leitor.GetNextPacketSize() > 0)
            {
                var dados = leitor.GetBuffer(out var quadros, out var marcas);
                var amostras = new float[quadros * formato.Canais];
                if (!marcas.HasFlag(AudioClientBufferFlags.Silent))
                {
                    if (formato.Flutuante)
                        Marshal.Copy(dados, amostras, 0, amostras.Length);
                    else
                    {
                        var inteiros = new short[amostras.Length];
                        Marshal.Copy(dados, inteiros, 0, inteiros.Length);
                        for (var i = 0; i < inteiros.Length; i++)
                            amostras[i] = inteiros[i] / 32768f;
                    }
                }
                leitor.ReleaseBuffer(quadros);
                receber(amostras, formato.Canais, formato.Taxa);
            }
        }

        /// <summary>Os bytes do formato como o dispositivo os entrega.</summary>
        static byte[] Bytes(WaveFormat formato)
        {
            using var memoria = new MemoryStream();
            using var escritor = new BinaryWriter(memoria);
            formato.Serialize(escritor);
            return memoria.ToArray();
        }

        public void Dispose()
        {
            try { cliente.Stop(); }
            catch (COMException) { }
            cliente.Dispose();
            dispositivo.Dispose();
        }
    }
}
