namespace Talritro.Base;

/// <summary>Em que pé do envio ao portal a gravação está.</summary>
public enum SituacaoDoEnvio
{
    //Guardada, esperando a sua vez de mandar.
    Aguardando,
    //O arquivo está indo para o portal agora.
    Enviando,
    //O portal recebeu a gravação.
    Enviada,
    //O envio falhou.
    Falhou,
    //O portal apagou a gravação.
    ApagadaNoPortal,
    //A gravação não está no portal.
    ForaDoPortal,
}
