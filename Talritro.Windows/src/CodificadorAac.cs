/*
 * Encodes the mixer's 16-bit stereo PCM to AAC-LC with the Media Foundation AAC encoder, at
 * FormatoDoCodificador's settings, in raw AAC (no ADTS header): each output sample the encoder
 * gives is one AAC frame of 1024 samples, handed back in order. The input type is set before the
 * output type, as the encoder asks.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>O codificador AAC do Media Foundation, um quadro AAC por vez.</summary>
internal sealed class CodificadorAac : IDisposable
{
    static readonly Guid ClasseDoCodificador = new("93AF0C51-2275-45d2-A35B-F2BA21CAED00");
    const int PrecisaDeMaisEntrada = unchecked((int)0xC00D6D72);

    readonly IMFTransform transformacao;
    readonly int tamanhoDaSaida;
    long tempo;

    internal CodificadorAac()
    {
        MediaFoundationApi.Startup();
        transformacao = (IMFTransform)Activator.CreateInstance(Type.GetTypeFromCLSID(ClasseDoCodificador, throwOnError: true)!)!;
        transformacao.SetInputType(0, Tipo(AudioSubtypes.MFAudioFormat_PCM, null), _MFT_SET_TYPE_FLAGS.None);
        transformacao.SetOutputType(0, Tipo(AudioSubtypes.MFAudioFormat_AAC, (int)FormatoDoCodificador.BytesPorSegundo), _MFT_SET_TYPE_FLAGS.None);
        transformacao.GetOutputStreamInfo(0, out var saida);
        tamanhoDaSaida = saida.cbSize;
        transformacao.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
    }

    /// <summary>Codifica um bloco de PCM e devolve os quadros AAC que ficaram prontos.</summary>
    internal List<byte[]> Codificar(byte[] pcm)
    {
        var amostra = MediaFoundationApi.CreateSample();
        var memoria = MediaFoundationApi.CreateMemoryBuffer(pcm.Length);
        try
        {
            memoria.Lock(out var ponteiro, out _, out _);
            Marshal.Copy(pcm, 0, ponteiro, pcm.Length);
            memoria.Unlock();
            memoria.SetCurrentLength(pcm.Length);
            amostra.AddBuffer(memoria);
            // 4 bytes a frame (two 16-bit channels); time in units of 100 ns.
            var duracao = pcm.Length / 4 * 10_000_000L / FormatoDoCodificador.Taxa;
            amostra.SetSampleTime(tempo);
            amostra.SetSampleDuration(duracao);
            tempo += duracao;
            transformacao.ProcessInput(0, amostra, 0);
        }
        finally
        {
            Marshal.ReleaseComObject(memoria);
            Marshal.ReleaseComObject(amostra);
        }
        return Colher();
    }

    /// <summary>Esvazia o codificador no fim da gravação.</summary>
    internal List<byte[]> Terminar()
    {
        transformacao.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_DRAIN, IntPtr.Zero);
        return Colher();
    }

    List<byte[]> Colher()
    {
        var quadros = new List<byte[]>();
        while (true)
        {
            var amostra = MediaFoundationApi.CreateSample();
            var memoria = MediaFoundationApi.CreateMemoryBuffer(tamanhoDaSaida);
            amostra.AddBuffer(memoria);
            var saida = new[] { new MFT_OUTPUT_DATA_BUFFER { dwStreamID = 0, pSample = amostra } };
            try
            {
                var resultado = transformacao.ProcessOutput(_MFT_PROCESS_OUTPUT_FLAGS.None, 1, saida, out _);
                if (resultado == PrecisaDeMaisEntrada)
                    return quadros;
                Marshal.ThrowExceptionForHR(resultado);
                memoria.Lock(out var ponteiro, out _, out var tamanho);
                var quadro = new byte[tamanho];
                Marshal.Copy(ponteiro, quadro, 0, tamanho);
                memoria.Unlock();
                if (tamanho > 0)
                    quadros.Add(quadro);
            }
            finally
            {
                Marshal.ReleaseComObject(memoria);
                Marshal.ReleaseComObject(amostra);
            }
        }
    }

    static IMFMediaType Tipo(Guid subtipo, int? bytesPorSegundo)
    {
        var tipo = MediaFoundationApi.CreateMediaType();
        tipo.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio);
        tipo.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtipo);
        tipo.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, (int)FormatoDoCodificador.BitsPorAmostra);
        tipo.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND, FormatoDoCodificador.Taxa);
        tipo.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS, (int)FormatoDoCodificador.Canais);
        if (bytesPorSegundo is { } taxaDeBits)
        {
            tipo.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, taxaDeBits);
            // Raw AAC: the M4A carries the configuration, each sample is a bare frame.
            tipo.SetUINT32(MediaFoundationAttributes.MF_MT_AAC_PAYLOAD_TYPE, 0);
        }
        return tipo;
    }

    public void Dispose()
    {
        transformacao.ProcessMessage(MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
        Marshal.ReleaseComObject(transformacao);
        MediaFoundationApi.Shutdown();
    }
}
