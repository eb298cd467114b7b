namespace Talritro.Base;

/// <summary>O tom de cada linha da situação.</summary>
public enum TomDaSituacao
{
    //Pronto.
    Pronto,
    //Gravando.
    Gravando,
    //Enviando.
    Enviando,
    //Parado.
    Parado,
}
