/*
 * Opens and then starts the microphone through caller-supplied steps, and calls the release step
 * when either one fails.
 */
namespace Talritro.Base;

/// <summary>
/// Ligar o microfone da gravação, em duas etapas: abrir o dispositivo e
/// começar a captura. Se uma delas falha, solta o que foi aberto.
///
/// O estado entre as etapas fica com quem chama, nas funções que passa.
/// </summary>
public static class LigacaoDoMicrofone
{
    public static bool Ligar(Func<bool> abrir, Func<bool> comecar, Action soltar)
    {
        ArgumentNullException.ThrowIfNull(abrir);
        ArgumentNullException.ThrowIfNull(comecar);
        ArgumentNullException.ThrowIfNull(soltar);
        // With &&, comecar is not called when abrir fails. soltar runs on both failure paths, so
        // it must cope with a device that was never opened.
        if (abrir() && comecar())
            return true;
        soltar();
        return false;
    }
}
