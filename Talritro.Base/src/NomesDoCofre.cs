namespace Talritro.Base;

/// <summary>Os nomes que acham uma senha no cofre do sistema.</summary>
public static class NomesDoCofre
{
    //A renovação da sessão no portal.
    public const string Sessao = "br.com.teldato.agentshub.talritro/sessao-do-portal";
    //A chave das gravações.
    public const string Chave = "br.com.teldato.agentshub.talritro/chave-das-gravacoes";
}
