namespace Talritro.Base;

/// <summary>O que o portal diz para o envio da gravação.</summary>
public enum TipoDeRespostaDoEnvio
{
    //O portal recebeu a gravação.
    Recebida,
    //O id já está em uso.
    IdEmUso,
    //A gravação está apagada no portal.
    Apagada,
    //O portal recusou o envio.
    Recusada,
    //Falha transitória: tentar de novo.
    TenteDepois,
}
