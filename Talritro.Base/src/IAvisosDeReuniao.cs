namespace Talritro.Base;

/// <summary>Os avisos de reunião mostrados à pessoa.</summary>
public interface IAvisosDeReuniao
{
    //Pergunta se a reunião deve ser gravada.
    void Perguntar(string app);
    //Tira o aviso da tela.
    void Retirar();
    //Avisa que a gravação ficou guardada.
    void AvisarGuardada(string app);
    //Avisa que a gravação está andando.
    void AvisarGravando(string app);
}
