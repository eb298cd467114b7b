namespace Talritro.Base;

/// <summary>O que veio de uma leitura do feed.</summary>
public enum ResultadoDaLeitura
{
    //Há uma versão publicada.
    Publicada,
    //Nenhuma versão publicada.
    SemVersao,
    //A leitura não deu.
    Falhou,
}
