namespace Talritro.Base;

/// <summary>O que o painel pede a quem o mostra.</summary>
public enum AcaoDoPainel
{
    //Nenhuma.
    Nenhuma,
    //Alterna a situação da captura.
    Alternar,
    //Descarta a gravação em curso.
    Descartar,
    //Grava a reunião.
    GravarReuniao,
    //Agora não.
    AgoraNao,
    //Instala.
    Instalar,
    //Abre a área de configurações.
    AbrirConfiguracoes,
    //Entra na conta. Enquanto ela está entrando, pede para cancelar.
    EntrarOuCancelar,
    //Abre a conta.
    AbrirConta,
    //Abre a pasta das gravações.
    AbrirGravacoes,
    //Abre a pasta das preferências.
    AbrirPreferencias,
    //Fecha o Talritro.
    FecharOApp,
}
