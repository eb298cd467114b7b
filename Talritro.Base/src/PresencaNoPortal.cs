namespace Talritro.Base;

/// <summary>Como o portal vê uma gravação.</summary>
public enum PresencaNoPortal
{
    //A gravação está no portal.
    Esta,
    //A gravação não está no portal.
    Ausente,
    //Apagada no portal.
    Apagada,
    //A consulta falhou.
    Indefinida,
}
