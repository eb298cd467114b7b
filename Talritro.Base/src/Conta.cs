/*
 * Signs the app into a portal account through the browser and keeps that session alive. Entrar
 * runs EntrarAsync in the background: it opens a local callback listener, opens the browser at an
 * authorization address, waits for the callback and exchanges its code for a session. Conectar
 * writes the renewal to IGuardaDaSessao and the name, portal and user to the preferences, while
 * the access key and its expiry live only in memory. ComAcesso hands that key to callers, and when
 * the key has expired or been rejected, every concurrent caller shares one renewal. Shared state
 * changes under trava, and the callbacks fire after the lock is released.
 */
namespace Talritro.Base;

using Talritro.Base.Gerado;

/// <summary>
/// O app entre na Conta do Portal que o usa e guarda a renovação sob o usuário do Windows.
/// </summary>
public sealed class Conta : IDisposable
{
    public EstadoDaConta Estado { get; private set; }
    public string? Nome { get; private set; }
    public string? Falha { get; private set; }
    public string? Usuario { get; private set; }
    /// <summary>A Configuração que o Portal mandou na resposta da entrada, sem pedir outra vez.</summary>
    public ConfiguracaoDoTalritro? Configuracao { get; private set; }
    public bool Conectada => Estado == EstadoDaConta.Conectada;
    public Uri Portal { get => portal; }

    public Action? AoConectar { get; set; }
    public Action? AoDesconectar { get; set; }
    /// <summary>Avisa que entrou uma Conta que traz Configuração, vinda do Portal.</summary>
    public Action? AoReceberConfiguracao { get; set; }
    public Action? AoMudar { get; set; }

    /// <summary>Quanto tempo o app espera, por padrão, pelo retorno do navegador.</summary>
    public static readonly TimeSpan PrazoPadraoDaEntrada = TimeSpan.FromMinutes(10);

    /// <summary>O aviso de quando este app passou a usar outro Portal e a sessão guardada foi apagada.</summary>
    public const string OutroPortal = "Este app passou a usar outro Portal. Entre de novo.";

    /// <summary>O aviso de quando a sessão guardada neste computador se perdeu.</summary>
    public const string SessaoPerdida = "A sessão deste computador se perdeu. Entre de novo.";

    /// <summary>O aviso de quando o cofre do Windows não guardou a sessão.</summary>
    public const string SemCofre = "Não foi possível guardar a sessão no cofre do Windows. Entre de novo.";

    private readonly Uri portal;
    private readonly IServicoDoPortal servico;
    private readonly Func<IEscutaDeRetorno> escuta;
    private readonly IGuardaDaSessao guarda;
    private readonly IPreferenciasDaConta preferencias;
    private readonly string dispositivo;
    private readonly Action<Uri> abrir;
    private readonly Func<DateTimeOffset> relogio;
    private readonly TimeSpan prazoDaEntrada;

    /// <summary>
    /// Held only in memory, so it is null after a restart. Null or past Vence means the next caller
    /// must renew.
    /// </summary>
    private (string Chave, DateTimeOffset Vence)? acesso;
    private Task? entrada;
    private CancellationTokenSource? cancelamentoDaEntrada;

    // O acesso acaba a cada pouco e vários pedidos podem chegar juntos. Eles dividem uma única troca
    // da Renovação; se ela trocar a Renovação junto, só um chega e os outros veem uma sessão a menos.
    private Task<string>? renovacaoEmCurso;
    /// <summary>
    /// Guards Estado, acesso, entrada, cancelamentoDaEntrada and renovacaoEmCurso.
    /// </summary>
    private readonly object trava = new();

    public Conta(Uri portal, IServicoDoPortal servico, Func<IEscutaDeRetorno> escuta,
        IGuardaDaSessao guarda, IPreferenciasDaConta preferencias, string dispositivo,
        Action<Uri> abrir, Func<DateTimeOffset>? relogio = null, TimeSpan? prazoDaEntrada = null)
    {
        this.portal = portal;
        this.servico = servico;
        this.escuta = escuta;
        this.guarda = guarda;
        this.preferencias = preferencias;
        this.dispositivo = dispositivo;
        this.abrir = abrir;
        this.relogio = relogio ?? (() => DateTimeOffset.UtcNow);
        this.prazoDaEntrada = prazoDaEntrada ?? PrazoPadraoDaEntrada;

        // The account is restored as connected only when both a stored renewal and a saved name
        // exist. acesso stays null, so the first ComAcesso or Retomar renews it.
        if (guarda.Ler() is null || string.IsNullOrEmpty(preferencias.Nome)) return;
        // An ordinal comparison against the current AbsoluteUri, so any difference in the saved
        // portal address discards the stored session.
        if (!string.Equals(preferencias.Portal, portal.AbsoluteUri, StringComparison.Ordinal))
        {
            guarda.Apagar();
            preferencias.Nome = null;
            Falha = OutroPortal;
            return;
        }
        Estado = EstadoDaConta.Conectada;
        Nome = preferencias.Nome;
        Usuario = preferencias.Usuario;
    }

    /// <summary>Se estiver desconectada, começa a entrada pelo navegador.</summary>
    public void Entrar()
    {
        lock (trava)
        {
            // Calls made while Entrando or Conectada are ignored, so at most one EntrarAsync runs
            // at a time.
            if (Estado != EstadoDaConta.Desconectada) return;
            Estado = EstadoDaConta.Entrando;
            Falha = null;
            cancelamentoDaEntrada = new CancellationTokenSource();
            // The task is kept so AguardarEntrada can await it. EntrarAsync always catches its own
            // exceptions, so awaiting it does not throw.
            entrada = EntrarAsync(cancelamentoDaEntrada.Token);
        }
        AoMudar?.Invoke();
    }

    /// <summary>Espera a entrada terminar. Serve para o app não encerrar no meio.</summary>
    public Task AguardarEntrada()
    {
        lock (trava) return entrada ?? Task.CompletedTask;
    }

    /// <summary>
    /// Desiste da entrada em curso; o usuário pode ter fechado o navegador sem voltar.
    /// </summary>
    public void Cancelar()
    {
        CancellationTokenSource? cancelamento;
        lock (trava) cancelamento = cancelamentoDaEntrada;
        // Cancellation makes EntrarAsync end Desconectada with no Falha.
        cancelamento?.Cancel();
    }

    public void Dispose()
    {
        CancellationTokenSource? cancelamento;
        lock (trava)
        {
            cancelamento = cancelamentoDaEntrada;
            // Clearing the field makes a later Cancelar do nothing.
            cancelamentoDaEntrada = null;
        }
        cancelamento?.Cancel();
        cancelamento?.Dispose();
    }

    /// <summary>
    /// Retoma a Conta do que ficou. Entre um encerramento e outro, o acesso some — o app o guarda em memória —
    /// e a Renovação guardada no Windows é o que ainda diz quem é o usuário.
    /// </summary>
    public async Task Retomar(CancellationToken cancelamento = default)
    {
        // This does something only when the constructor restored the connected state. Only
        // FalhaDeConta is swallowed, because Renovar has already recorded the failure through
        // Desconectar.
        if (!Conectada) return;
        try { await Renovar(cancelamento).ConfigureAwait(false); }
        catch (FalhaDeConta) { }
    }

    /// <summary>
    /// Roda uma operação no Talritro Online com o acesso da sessão. Se o Portal diz que ele acabou,
    /// a Renovação guardada renova e o que se queria fazer roda outra vez, sem que o usuário entre de novo.
    /// </summary>
    public async Task<T> ComAcesso<T>(Func<string, Task<T>> chamada, CancellationToken cancelamento = default)
    {
        string chave;
        try
        {
            // When the account is not connected, AcessoValido throws SessaoInvalida, and the when
            // filter below lets it pass.
            chave = await AcessoValido(cancelamento).ConfigureAwait(false);
            return await chamada(chave).ConfigureAwait(false);
        }
        catch (FalhaDeConta.SessaoInvalida) when (Conectada)
        {
            // A chamada é repetida uma vez, já com o acesso novo.
            lock (trava) acesso = null;
            // The call is retried only once: a second SessaoInvalida from the retry reaches the
            // caller.
            chave = await Renovar(cancelamento).ConfigureAwait(false);
            return await chamada(chave).ConfigureAwait(false);
        }
    }

    /// <summary>Encerra a Conta aqui e no Portal.</summary>
    public async Task Sair(CancellationToken cancelamento = default)
    {
        string? chave;
        string? renovacao;
        lock (trava)
        {
            if (Estado != EstadoDaConta.Conectada) return;
            // The key is reused only while it has not expired. The renewal is read here because
            // Desconectar erases it.
            chave = acesso?.Vence > relogio() ? acesso.Value.Chave : null;
            renovacao = guarda.Ler();
        }
        // The local sign-out happens first, so the account is signed out here even if the portal
        // calls below fail.
        Desconectar(falha: null);
        if (chave is null && renovacao is not null)
        {
            // A renewal is made only to get a key for the portal sign-out. If the renewal fails,
            // the portal sign-out is skipped.
            try { chave = (await servico.Renovar(renovacao, cancelamento).ConfigureAwait(false)).Acesso; }
            catch (FalhaDeConta) { chave = null; }
        }
        if (chave is not null) await servico.Sair(chave, cancelamento).ConfigureAwait(false);
    }

    private async Task EntrarAsync(CancellationToken cancelamento)
    {
        // A new listener is created for each attempt and is always closed in the finally block.
        var retorno = escuta();
        try
        {
            var autorizacao = new Autorizacao();
            // The returned port goes into both the browser address and the redirect that Trocar
            // receives, so both refer to the same listener.
            var porta = await retorno.Abrir(autorizacao.Estado, cancelamento).ConfigureAwait(false);
            abrir(autorizacao.Endereco(portal, dispositivo, porta));

            // O prazo da entrada conta a partir de quando o navegador é aberto.
            Uri retornoRecebido;
            string chaveDoRetorno;
            SessaoDoPortal sessao;
            using (var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelamento))
            {
                prazo.CancelAfter(prazoDaEntrada);
                // When only the deadline fired and the user did not cancel, the timeout becomes
                // SemRetorno, and its message ends up in Falha.
                try { retornoRecebido = await retorno.Esperar(prazo.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested)
                { throw new FalhaDeConta.SemRetorno(); }

                // The same Autorizacao instance supplies the code and the Verificador, so the
                // exchange matches the address the browser was given.
                chaveDoRetorno = autorizacao.Codigo(retornoRecebido);
                sessao = await servico.Trocar(chaveDoRetorno, autorizacao.Verificador,
                    Autorizacao.Retorno(porta), cancelamento).ConfigureAwait(false);

                // Se o cofre não guardar a sessão, a Conta fica desconectada com o aviso.
                try { Conectar(sessao); }
                catch (Exception) { Desconectar(SemCofre); return; }
                AoConectar?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            // A user cancellation ends with no message. Definir leaves the vault and the
            // preferences untouched.
            Definir(EstadoDaConta.Desconectada, null);
        }
        catch (FalhaDeConta ex)
        {
            // Errors that arrive after the user cancelled are shown as a plain disconnect, with no
            // message.
            if (!cancelamento.IsCancellationRequested) Desconectar(ex.Message);
            else Definir(EstadoDaConta.Desconectada, null);
        }
        catch (Exception)
        {
            // Any other exception, such as a network error, is reported with the SemConexao
            // message.
            if (!cancelamento.IsCancellationRequested) Desconectar(new FalhaDeConta.SemConexao().Message);
            else Definir(EstadoDaConta.Desconectada, null);
        }
        finally
        {
            retorno.Fechar();
        }
    }

    private async Task<string> AcessoValido(CancellationToken cancelamento)
    {
        if (!Conectada) throw new FalhaDeConta.SessaoInvalida();
        lock (trava)
            if (acesso is (var chave, var vence) && vence > relogio()) return chave;
        return await Renovar(cancelamento).ConfigureAwait(false);
    }

    /// <summary>Troca a Renovação pelo acesso, uma vez, sendo que várias chamadas podem pedir ao mesmo tempo.</summary>
    private Task<string> Renovar(CancellationToken cancelamento)
    {
        // The first caller creates the task and later callers get the same one until RenovarUmaVez
        // clears it. All of them share the first caller's cancellation token.
        lock (trava) return renovacaoEmCurso ??= RenovarUmaVez(cancelamento);
    }

    private async Task<string> RenovarUmaVez(CancellationToken cancelamento)
    {
        // O interesse dos que chegam junto vai registrado antes de a tarefa andar: se ela rodasse até
        // o Portal responder antes de alguém a alcançar, esse alguém trocaria no lugar dela.
        await Task.Yield();
        try
        {
            var renovacao = guarda.Ler();
            if (renovacao is null)
            {
                // A connected account whose renewal has gone from the vault is disconnected with
                // SessaoPerdida.
                if (Conectada) Desconectar(SessaoPerdida);
                throw new FalhaDeConta.SessaoInvalida();
            }

            SessaoDoPortal sessao;
            // When the portal rejects the renewal, the account is disconnected with the
            // SessaoInvalida message and the exception is rethrown.
            try { sessao = await servico.Renovar(renovacao, cancelamento).ConfigureAwait(false); }
            catch (FalhaDeConta.SessaoInvalida) when (Conectada)
            {
                Desconectar(new FalhaDeConta.SessaoInvalida().Message);
                throw;
            }
            // If the user signed out while the renewal was in flight, the new session is dropped
            // instead of reconnecting.
            if (!Conectada) throw new FalhaDeConta.SessaoInvalida();

            try { Conectar(sessao); }
            catch (Exception) { Desconectar(SemCofre); throw new FalhaDeConta.SessaoInvalida(); }
            return sessao.Acesso;
        }
        finally
        {
            lock (trava) renovacaoEmCurso = null;
        }
    }

    private void Conectar(SessaoDoPortal sessao)
    {
        // The vault is written before anything in memory changes. If Guardar throws, the callers
        // disconnect with SemCofre.
        guarda.Guardar(sessao.Renovacao);
        preferencias.Nome = sessao.Nome;
        preferencias.Portal = portal.AbsoluteUri;
        var usuario = SessaoDoPortal.Usuario(sessao.Acesso);
        preferencias.Usuario = usuario;
        lock (trava)
        {
            // For example, Prazo 3600 received at 10:00 gives an access key that expires at 11:00.
            acesso = (sessao.Acesso, relogio().AddSeconds(sessao.Prazo));
            Usuario = usuario;
            Nome = sessao.Nome;
            Configuracao = sessao.Talritro;
            Estado = EstadoDaConta.Conectada;
            Falha = null;
        }
        // This fires on every Conectar, renewals included, even when sessao.Talritro is null.
        AoReceberConfiguracao?.Invoke();
        AoMudar?.Invoke();
    }

    private void Desconectar(string? falha)
    {
        bool estava;
        lock (trava)
        {
            // AoDesconectar fires only when the account was connected. A failed sign-in from
            // Entrando raises only AoMudar.
            estava = Estado == EstadoDaConta.Conectada;
            acesso = null;
            Usuario = null;
            Configuracao = null;
            Nome = null;
            Estado = EstadoDaConta.Desconectada;
            Falha = falha;
        }
        // The vault and the preferences are cleared outside the lock. The Portal preference is
        // kept.
        guarda.Apagar();
        preferencias.Nome = null;
        preferencias.Usuario = null;
        AoMudar?.Invoke();
        if (estava) AoDesconectar?.Invoke();
    }

    /// <summary>
    /// Only the state and the message change. The vault and the preferences are left as they are.
    /// </summary>
    private void Definir(EstadoDaConta estado, string? falha)
    {
        lock (trava)
        {
            Estado = estado;
            Falha = falha;
        }
        AoMudar?.Invoke();
    }
}
