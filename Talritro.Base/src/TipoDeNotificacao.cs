namespace Talritro.Base;

/// <summary>Notificação que o Talritro mostra.</summary>
public enum TipoDeNotificacao
{
    //Reunião detectada.
    ReuniaoDetectada,
    //Gravação começou.
    GravacaoIniciada,
    //Gravação terminou.
    GravacaoEncerrada,
    //Envio da gravação ao portal concluído.
    EnvioConcluido,
    //Envio falhou.
    EnvioComFalha,
}
