namespace Talritro.Base;

/// <summary>O que o detector vê dos apps de reunião.</summary>
public enum TipoDeEventoDeReuniao
{
    //Começou a usar o microfone.
    Comecou,
    //Parou de usar o microfone.
    Terminou,
}
