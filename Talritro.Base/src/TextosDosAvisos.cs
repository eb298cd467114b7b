/*
 * Builds the notification texts for a detected meeting: the ask to record, recording started,
 * meeting ended and the upload result, each placing the app name or the recording title into fixed
 * wording.
 */
namespace Talritro.Base;

/// <summary>
/// As falas da pilha de avisos.
/// </summary>
public static class TextosDosAvisos
{
	public static (String titulo, String texto) Pergunta(String app)
	{
		return ("Reunião detectada", "No " + app + ". Gravar esta reunião?");
	}

	public static String Gravando(String app)
	{
		return "Gravação iniciada · " + app;
	}

	public static (String titulo, String texto) Guardada(String app)
	{
		return ("Reunião encerrada", "A reunião no " + app + " terminou. Enviando a gravação ao Agents Hub.");
	}

	/// <summary>Sem motivo, o envio deu certo e o texto traz o título da gravação. Com motivo, o texto é a falha.</summary>
	public static (String titulo, String texto) Envio(String titulo, String? motivo)
	{
		// Success is decided only by motivo being null.
		return motivo is null
			? ("Gravação enviada", titulo + " chegou ao Agents Hub.")
			: ("Envio com falha", motivo);
	}
}
