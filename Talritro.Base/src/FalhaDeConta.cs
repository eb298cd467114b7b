/*
 * Gives each way that signing in through the Portal can fail its own exception type, and each type
 * carries its full user-facing message. Callers can catch the abstract base alone and show Message
 * as it came.
 */
namespace Talritro.Base;

/// <summary>
/// Falha da conta ao entrar pelo Portal.
///
/// Cada tipo traz o motivo inteiro, para a janela mostrar como veio.
/// Quem chama pega <see cref="FalhaDeConta"/> e nada mais.
/// </summary>
public abstract class FalhaDeConta : Exception
{
    /// <summary>
    /// private protected lets only types derived inside this assembly call this constructor, so the
    /// nested classes below are the failures that can be built.
    /// </summary>
    private protected FalhaDeConta(string texto) : base(texto) { }

    /// <summary>A autorização foi cancelada no próprio Portal.</summary>
    public sealed class Cancelada : FalhaDeConta
    {
        public Cancelada() : base("A autorização foi cancelada no Portal.") { }
    }

    /// <summary>O retorno do Portal não confere.</summary>
    public sealed class RetornoInvalido : FalhaDeConta
    {
        public RetornoInvalido() : base("O retorno do Portal não confere. Entre de novo.") { }
    }

    /// <summary>A sessão do Portal deixou de valer.</summary>
    public sealed class SessaoInvalida : FalhaDeConta
    {
        public SessaoInvalida() : base("A sessão terminou. Entre de novo.") { }
    }

    /// <summary>Sem resposta do Portal.</summary>
    public sealed class SemConexao : FalhaDeConta
    {
        public SemConexao() : base("Não foi possível falar com o Portal.") { }
    }

    /// <summary>A entrada pelo navegador não chegou até o fim.</summary>
    public sealed class SemRetorno : FalhaDeConta
    {
        public SemRetorno() : base("A entrada não foi concluída. Tente de novo.") { }
    }

    /// <summary>Qualquer outra resposta fora do que é esperado.</summary>
    public sealed class Portal : FalhaDeConta
    {
        /// <summary>
        /// The only failure whose text comes from the caller. It is passed through unchanged as the
        /// exception message.
        /// </summary>
        public Portal(string mensagem) : base(mensagem) { }
    }
}
