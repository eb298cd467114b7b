namespace Talritro.Base;

/// <summary>De onde vem o áudio de uma gravação.</summary>
public enum Canal
{
    //Microfone e computador misturados.
    Ambos,
    //Só o microfone.
    Microfone,
    //Só o computador.
    Computador,
}
