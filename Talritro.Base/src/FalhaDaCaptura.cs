/*
 * Chooses the failure and warning texts shown when the microphone and computer capture are opened.
 * AoAbrir covers only the case where both stayed closed. AvisoAoAbrir covers a recording that
 * started with one source missing.
 */
namespace Talritro.Base;

/// <summary>
/// Os textos de falha e de aviso ao abrir a captura do microfone e do
/// áudio do computador.
///
/// As duas fontes são independentes: sem uma, a outra segue gravando.
/// <see langword="null"/> é capturar como sempre: sem falha nem aviso.
/// </summary>
public static class FalhaDaCaptura
{
    /// <summary>Nenhum dos captadores abriu.</summary>
    public const string ComecarGravacao = "Não foi possível começar a gravação.";

    /// <summary>Só o áudio do computador não pôde ser captado.</summary>
    public const string AudioDoComputador = "Não foi possível captar o áudio do computador.";

    /// <summary>A falha quando nenhuma das fontes abriu; <see langword="null"/> se ao menos uma abriu.</summary>
    public static string? AoAbrir(bool microfoneAberto, bool computadorAberto, bool microfoneNegado)
    {
        // One open source is enough for the recording to go on, so there is no failure.
        if (microfoneAberto || computadorAberto)
            return null;
        // When both are closed, a denied microphone permission is reported in place of the generic
        // text.
        if (!microfoneNegado)
            return ComecarGravacao;
        return TextosDaJanela.SemPermissaoDoMicrofone;
    }

    /// <summary>O aviso de uma gravação que começou sem uma das fontes.</summary>
    public static string? AvisoAoAbrir(bool microfoneAberto, bool computadorAberto, bool microfoneNegado)
    {
        // A microphone that simply did not open, without a denial, gives no warning here.
        if (!microfoneAberto)
        {
            if (!microfoneNegado)
                return null;
            return TextosDaJanela.SemPermissaoDoMicrofone;
        }
        // A missing microphone is checked first, so when both are missing, only the microphone
        // text is returned.
        if (!computadorAberto)
            return AudioDoComputador;
        return null;
    }
}
