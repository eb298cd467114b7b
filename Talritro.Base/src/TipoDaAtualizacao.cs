namespace Talritro.Base;

/// <summary>O quanto vale um aviso de atualização.</summary>
public enum TipoDaAtualizacao
{
    //Sem aviso.
    Nenhuma,
    //A pessoa escolhe quando aplicar.
    Opcional,
    //Obrigatória.
    Obrigatoria,
}
