namespace Talritro.Base;

/// <summary>De onde veio o formato que a casa escolheu.</summary>
public enum OrigemDoFormato
{
    //A mistura.
    Mistura,
    //Um formato fixo.
    Fixo,
    //Nenhum.
    Nenhum,
}
