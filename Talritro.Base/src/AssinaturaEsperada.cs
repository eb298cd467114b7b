/*
 * A static class holding one compile-time constant, whose value callers embed directly.
 */
namespace Talritro.Base;

public static class AssinaturaEsperada
{
    //Assunto do certificado Authenticode do Talritro.
    public const string Assunto = "EMPRESA EXEMPLO S.A.";
}
