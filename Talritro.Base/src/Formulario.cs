/*
 * Builds a multipart/form-data body by hand: one part for each text field, then the audio as a
 * file part, then the closing boundary, all split by a boundary fixed at construction.
 */
using System.Text;

namespace Talritro.Base;

/// <summary>
/// O corpo <c>multipart/form-data</c> que a rota da gravação espera, montado à mão.
/// </summary>
public sealed class Formulario
{
    /// <summary>
    /// A new Guid in hex gives each instance a distinct boundary.
    /// </summary>
    public Formulario() => Fronteira = "talritro-" + Guid.NewGuid().ToString("N");

    /// <summary>A fronteira entre as partes do corpo.</summary>
    public string Fronteira { get; }

    public string Tipo => "multipart/form-data; boundary=" + Fronteira;

    public byte[] Corpo((string nome, string valor)[] campos, byte[] arquivo)
    {
        var corpo = new List<byte>();
        foreach (var (nome, valor) in campos)
            Acrescentar(corpo, "--" + Fronteira + "\r\n" +
                               "Content-Disposition: form-data; name=\"" + nome + "\"\r\n\r\n" +
                               valor + "\r\n");

        Acrescentar(corpo, "--" + Fronteira + "\r\n" +
                           "Content-Disposition: form-data; name=\"file\"; filename=\"gravacao.m4a\"\r\n" +
                           "Content-Type: audio/mp4\r\n\r\n");
        corpo.AddRange(arquivo);
        // The leading CRLF ends the audio part, and the trailing -- marks the final boundary.
        Acrescentar(corpo, "\r\n--" + Fronteira + "--\r\n");

        return corpo.ToArray();
    }

    private static void Acrescentar(List<byte> destino, string texto)
        => destino.AddRange(Encoding.UTF8.GetBytes(texto));
}
