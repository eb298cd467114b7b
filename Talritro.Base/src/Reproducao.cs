/*
 * The listening choices: which channels can be chosen, their labels, the play button's text, and
 * how each channel plays. A recording holds the microphone on the left and the computer on the
 * right, so a channel is played by turning the balance to its side.
 */
namespace Talritro.Base;

/// <summary>Como uma gravação toca: o canal escolhido e o botão de ouvir.</summary>
public static class Reproducao
{
    public static IReadOnlyList<Canal> Canais { get; } = Enum.GetValues<Canal>();

    public static string Texto(Canal canal) => canal switch
    {
        Canal.Microfone => TextosDaJanela.Microfone,
        Canal.Computador => TextosDaJanela.AudioDoComputador,
        _ => "Ambos",
    };

    public static string Botao(bool tocando) => tocando ? TextosDaJanela.Parar : "Ouvir";

    /// <summary>O equilíbrio entre os lados: -1 só o microfone, 1 só o computador, 0 os dois.</summary>
    public static double Balanco(Canal canal) => canal switch
    {
        Canal.Microfone => -1,
        Canal.Computador => 1,
        _ => 0,
    };
}
