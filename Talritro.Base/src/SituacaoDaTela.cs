namespace Talritro.Base;

/// <summary>O que a tela precisa saber para desenhar o botão da conta.</summary>
public enum SituacaoDaTela
{
    //Sem conta.
    Desconectada,
    //Indo ver o portal. O botão pede para cancelar.
    Entrando,
    //Com conta.
    Conectada,
}
