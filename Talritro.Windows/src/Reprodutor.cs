/*
 * Plays one recording at a time in WPF's MediaPlayer. The decrypted M4A goes to a file in the
 * user's temp folder only while it plays, and is deleted when it stops. The channel turns the
 * balance (Reproducao.Balanco): the microphone is on the left, the computer on the right.
 */
using System.IO;
using System.Windows.Media;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>O tocador das gravações, com o canal escolhido.</summary>
internal sealed class Reprodutor
{
    const string NaoTocou = "Não foi possível tocar esta gravação.";

    readonly MediaPlayer tocador = new();
    readonly string arquivo = Path.Combine(Path.GetTempPath(), "Talritro", "ouvindo.m4a");
    Canal canal;

    internal Reprodutor()
    {
        tocador.MediaEnded += (_, _) => { Parar(); AoMudar?.Invoke(); };
        tocador.MediaFailed += (_, _) =>
        {
            Parar();
            Falha = NaoTocou;
            AoMudar?.Invoke();
        };
    }

    /// <summary>A gravação que está tocando.</summary>
    internal Guid? Tocando { get; private set; }

    internal string? Falha { get; private set; }

    internal Action? AoMudar { get; set; }

    internal Canal Canal
    {
        get => canal;
        set
        {
            canal = value;
            tocador.Balance = Reproducao.Balanco(value);
        }
    }

    /// <summary>Abre o áudio da gravação e toca; uma falha fica em <see cref="Falha"/>.</summary>
    internal void Tocar(Guid id, Func<byte[]> abrir)
    {
        Parar();
        Falha = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            File.WriteAllBytes(arquivo, abrir());
        }
        catch (Exception ex) when (ex is FalhaDeGravacao or IOException or UnauthorizedAccessException)
        {
            Falha = ex is FalhaDeGravacao ? ex.Message : NaoTocou;
            return;
        }
        tocador.Open(new Uri(arquivo));
        tocador.Balance = Reproducao.Balanco(canal);
        tocador.Play();
        Tocando = id;
    }

    internal void Parar()
    {
        tocador.Stop();
        tocador.Close();
        Tocando = null;
        try { File.Delete(arquivo); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
