namespace Talritro.Base;

/// <summary>Código do envio como o arquivo o guarda.</summary>
public enum CodigoDoEnvio
{
    //Esperando vez.
    aguardando,
    //Enviando.
    enviando,
    //Carregada no portal.
    enviada,
    //Falhou.
    falhou,
    //O portal apagou a gravação.
    apagada,
    //A gravação nem está no portal.
    ausente,
}
