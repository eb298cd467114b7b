/*
 * A contract for checking a file by its path, answering only yes or no.
 */
namespace Talritro.Base;

public interface IConferenciaDaAssinatura
{
    /// <summary>O arquivo tem assinatura válida, no assunto esperado.</summary>
    bool Valida(string caminho);
}
