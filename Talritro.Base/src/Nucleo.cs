/*
 * Builds the app's core from the platform parts it is given and joins every hook: the Portal
 * client, the account, the store, the recorder, the uploader, the projects and, only on the
 * production Portal, the updater. The recordings' vault comes from the master key kept in the
 * system vault under NomesDoCofre.Chave, resolved by Chaveiro and derived for the signed-in person
 * by Cofre.DaPessoa; without a person there is no vault and the recordings stay locked. AoMudar
 * tells the windows that something changed, and AoAvisarEnvio hands on the upload notice.
 */
using System.Security.Cryptography;

namespace Talritro.Base;

/// <summary>O núcleo do app: cria as peças e liga uma à outra.</summary>
public sealed class Nucleo : IDisposable
{
    private readonly IGuardaDaSessao chaveGuardada;
    private readonly string versao;
    private byte[]? mestra;
    private readonly object trava = new();

    /// <param name="portal">O Portal da conta.</param>
    /// <param name="pasta">Onde ficam as gravações, as preferências e a atualização.</param>
    /// <param name="versao">A versão instalada.</param>
    /// <param name="dispositivo">O nome deste computador, para o Portal.</param>
    /// <param name="captura">A captura do áudio.</param>
    /// <param name="cofreDoSistema">Uma senha do cofre do sistema, pelo nome em <see cref="NomesDoCofre"/>.</param>
    /// <param name="assinatura">A conferência da assinatura do instalador.</param>
    /// <param name="abrir">Abre um endereço no navegador.</param>
    public Nucleo(Uri portal, string pasta, string versao, string dispositivo, ICaptura captura,
        Func<string, IGuardaDaSessao> cofreDoSistema, IConferenciaDaAssinatura assinatura, Action<Uri> abrir,
        HttpClient? rede = null, Func<DateTimeOffset>? relogio = null, Func<TimeSpan, CancellationToken, Task>? esperar = null)
    {
        this.versao = versao;
        rede ??= new HttpClient();
        chaveGuardada = cofreDoSistema(NomesDoCofre.Chave);
        Preferencias = new Preferencias(Path.Combine(pasta, "preferencias.json"));
        Notificacoes = new Notificacoes(Preferencias);
        var cliente = new ClienteDoPortal(portal, rede);
        Conta = new Conta(portal, cliente, () => new EscutaLocal(), cofreDoSistema(NomesDoCofre.Sessao), Preferencias,
            dispositivo, abrir, relogio);
        Guarda = new Guarda(Path.Combine(pasta, "Gravacoes"));
        Gravador = new Gravador(Guarda, AbrirCofre, captura, relogio);
        Enviador = new Enviador(Gravador, Conta, cliente, esperar);
        Projetos = new Projetos(Conta, cliente, Preferencias);
        if (AtualizacaoAutomatica.Existe(portal))
            Atualizacao = new AtualizacaoDoWindows(portal, rede, versao, Path.Combine(pasta, "Atualizacao"), assinatura)
            { AoMudar = () => AoMudar?.Invoke() };

        Gravador.Autorizado = () => Conta.Conectada && Atualizacao?.BloqueiaGravacao != true;
        Gravador.Portal = portal;
        Gravador.PrazoDeGuardaDias = () => Conta.Configuracao?.DiasDeGuarda;
        Gravador.ProjetoDaNova = () => Projetos.Padrao;
        Gravador.AoGuardar = Enviador.Verificar;
        Gravador.AoMudar = () => AoMudar?.Invoke();
        Enviador.EnvioBloqueado = () => EnvioParado is not null;
        Enviador.AoConcluir = AvisarEnvio;
        Conta.AoMudar = () => AoMudar?.Invoke();
        Conta.AoConectar = () =>
        {
            Gravador.Recarregar();
            Enviador.Verificar();
            _ = Enviador.Conferir();
            _ = Projetos.Atualizar().ContinueWith(_ => AoMudar?.Invoke(), TaskScheduler.Default);
            AoMudar?.Invoke();
        };
        Conta.AoDesconectar = () =>
        {
            Gravador.Parar();
            Gravador.Recarregar();
        };
        Conta.AoReceberConfiguracao = Gravador.Recarregar;
        // The recorder read its list before the account's hooks were set; it reads again now.
        Gravador.Recarregar();
    }

    public Preferencias Preferencias { get; }
    public Notificacoes Notificacoes { get; }
    public Conta Conta { get; }
    public Guarda Guarda { get; }
    public Gravador Gravador { get; }
    public Enviador Enviador { get; }
    public Projetos Projetos { get; }
    /// <summary>O atualizador; só existe no Portal de produção.</summary>
    public AtualizacaoDoWindows? Atualizacao { get; }

    /// <summary>Algo mudou e as janelas precisam se redesenhar. Pode vir de qualquer thread.</summary>
    public Action? AoMudar { get; set; }

    /// <summary>O aviso do fim de um envio: o tipo, o título e o texto, já conferido nas notificações.</summary>
    public Action<TipoDeNotificacao, string, string>? AoAvisarEnvio { get; set; }

    /// <summary>Por que o envio está parado: a versão instalada abaixo da mínima, sem atualizador.</summary>
    public string? EnvioParado =>
        TextosDaAtualizacao.EnvioParado(versao, Conta.Configuracao?.VersaoMinima, Atualizacao is not null);

    /// <summary>Começa: retoma a sessão e, depois dela, os envios, a conferência no Portal e os projetos.</summary>
    public async Task Iniciar()
    {
        await Conta.Retomar().ConfigureAwait(false);
        Enviador.Verificar();
        await Enviador.Conferir().ConfigureAwait(false);
        await Projetos.Atualizar().ConfigureAwait(false);
    }

    public void Dispose()
    {
        Enviador.Dispose();
        Conta.Dispose();
    }

    private void AvisarEnvio(Guid id, string? motivo)
    {
        var tipo = motivo is null ? TipoDeNotificacao.EnvioConcluido : TipoDeNotificacao.EnvioComFalha;
        var gravacao = Gravador.Gravacoes.FirstOrDefault(g => g.Id == id);
        if (gravacao is null || !Notificacoes.Ligado(tipo, Preferencias.Ler(Vigia.Chave) == true))
            return;
        var (titulo, texto) = TextosDosAvisos.Envio(Gravacao.Titulo(gravacao.Dados.Inicio), motivo);
        AoAvisarEnvio?.Invoke(tipo, titulo, texto);
    }

    /// <summary>
    /// O cofre da pessoa que entrou. Sem pessoa, ou sem a chave mestra, não há cofre e as
    /// gravações ficam trancadas.
    /// </summary>
    private Cofre AbrirCofre()
    {
        var usuario = Conta.Usuario ?? throw new FalhaDeGravacao("Entre para abrir as gravações.");
        lock (trava)
        {
            if (mestra is null)
            {
                byte[]? guardada = null;
                try { guardada = Convert.FromBase64String(chaveGuardada.Ler() ?? string.Empty); }
                catch (FormatException) { }
                var chave = Chaveiro.Resolver(guardada, Guarda.TemCifradas, () => RandomNumberGenerator.GetBytes(Chaveiro.Tamanho))
                    ?? throw new FalhaDeGravacao("A chave das gravações não está neste computador.");
                // A new key is stored before any recording is sealed with it.
                if (!ReferenceEquals(chave, guardada))
                    chaveGuardada.Guardar(Convert.ToBase64String(chave));
                mestra = chave;
            }
            return Cofre.DaPessoa(mestra, usuario);
        }
    }
}
