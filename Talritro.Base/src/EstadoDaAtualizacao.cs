namespace Talritro.Base;

/// <summary>Onde a atualização está no momento.</summary>
public enum EstadoDaAtualizacao
{
    //Nada em andamento.
    Parado,
    //Lendo a versão publicada.
    Procurando,
    //Baixando a versão.
    Baixando,
    //Já é a mais recente.
    EmDia,
    //A última tentativa não deu.
    Falhou,
    //Baixada e pronta.
    Pronta,
}
