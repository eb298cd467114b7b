namespace Talritro.Base;

/// <summary>Como está a conta no Talritro.</summary>
public enum EstadoDaConta
{
    //Sem conta.
    Desconectada,
    //Entrando.
    Entrando,
    //Com conta.
    Conectada,
}
