namespace Talritro.Base;

/// <summary>O que um item do painel mostra.</summary>
public enum TipoDoItemDoPainel
{
    //A situação.
    Situacao,
    //Um subtítulo.
    Subtitulo,
    //Um botão.
    Botao,
    //Um botão secundário.
    BotaoSecundario,
    //Dois botões lado a lado.
    ParDeBotoes,
    //Uma linha de aviso.
    Aviso,
    //Um divisor entre blocos.
    Divisor,
    //Uma linha.
    Linha,
    //Uma linha secundária.
    LinhaSecundaria,
}
