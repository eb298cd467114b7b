/*
 * Runs one background loop that sends pending recordings to the Portal, oldest first, and stores
 * each outcome through the Gravador. Verificar starts the loop or asks it for another pass.
 * Percorrer runs the passes, Proxima chooses the next recording and Enviar sends it and maps the
 * Portal's answer to a new state through Registrar. After connection failures, Pausar waits with
 * doubling delays. The flags fila, deNovo, falhasSeguidas, pausa and conferindo are only touched
 * under trava, so calls from the screen can safely meet the running loop. Conferir works apart
 * from the loop and checks which sent recordings the Portal still holds.
 */
namespace Talritro.Base;

/// <summary>
/// Manda as gravações do PC para o Portal, uma por vez. Toda gravação começa como
/// <c>pendente</c>. Esta classe pega a mais antiga das que ainda falta enviar,
/// manda, e marca o resultado.
///
/// Ele nunca larga uma gravação pela metade. Ou ela foi aceita (<c>enviada</c>), ou
/// ela fica marcada como não enviada e pode ser mandada de novo. Cair a rede no meio
/// do envio deixa ela em <c>aguardando</c>, que é o mesmo que pendente.
/// </summary>
public sealed class Enviador : IDisposable {
    /// <summary>
    /// Reason reported when the audio cannot be used; such failures stay final until someone
    /// requeues them by hand with TentarDeNovo.
    /// </summary>
    public const string MotivoDoAudio = "Não foi possível abrir o áudio desta gravação.";
    /// <summary>
    /// Reason reported when the Portal says the id is in use and the recording already carried its
    /// own Portal identifier, so no fresh one is generated.
    /// </summary>
    public const string MotivoDoId = "O Portal já tem outra gravação com este identificador.";

    private readonly Gravador gravador;
    private readonly Conta conta;
    private readonly IServicoDeEnvio servico;
    /// <summary>
    /// Delay used by Pausar; it must honour the token so that Verificar can cut a pause short.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> esperar;

    /// <summary>
    /// Task of the running loop, or null when idle; Verificar only starts Percorrer when this is
    /// null, so at most one loop runs at a time.
    /// </summary>
    private Task? fila;
    /// <summary>
    /// Raised by every Verificar and cleared at the start of each pass, so a request that arrives
    /// during a pass causes one more pass instead of being lost.
    /// </summary>
    private bool deNovo;
    /// <summary>
    /// Consecutive connection failures that feed Espera; reset by an accepted send, by a manual
    /// requeue and by a Verificar that interrupts a pause.
    /// </summary>
    private int falhasSeguidas;
    private bool conferindo;
    /// <summary>
    /// Source of the pause in progress; it is non-null only while Pausar waits.
    /// </summary>
    private CancellationTokenSource? pausa;
    private readonly object trava = new();

    /// <summary>
    /// Quando isto devolver verdadeiro, não começa gravação nova no Portal e o que
    /// está em andamento não é interrompido.
    /// </summary>
    public Func<bool> EnvioBloqueado { get; set; } = () => false;

    public Enviador(
        Gravador gravador,
        Conta conta,
        IServicoDeEnvio servico,
        Func<TimeSpan, CancellationToken, Task>? esperar = null) {
        this.gravador = gravador;
        this.conta = conta;
        this.servico = servico;
        // The default wait is Task.Delay, which throws OperationCanceledException when the token
        // is cancelled, and Pausar catches that.
        this.esperar = esperar ?? ((tempo, cancelamento) => Task.Delay(tempo, cancelamento));

        // As gravações que ficaram com o envio em andamento quando o programa fechou
        // voltam para a fila. O pior caso é mandar de novo.
        RetomarInterrompidas();
    }

    /// <summary>
    /// Avisado quando um envio termina: com motivo nulo se foi aceito, ou com o motivo
    /// da falha.
    /// </summary>
    public Action<Guid, string?>? AoConcluir { get; set; }

    /// <summary>
    /// If the loop is pausing, cancelling the pause resumes sending now and the count restarts, so
    /// the next failure waits thirty seconds again. If a loop is already running, raising deNovo is
    /// enough.
    /// </summary>
    public void Verificar() {
        lock(trava) {
            deNovo = true;
            if(pausa != null) {
                falhasSeguidas = 0;
                pausa.Cancel();
            }
            fila ??= Percorrer();
        }
    }

    /// <summary>
    /// Takes the pause source out under the lock and disposes it outside, so Pausar's finally no
    /// longer sees it as the current pause.
    /// </summary>
    public void Dispose() {
        CancellationTokenSource? aguardando;
        lock(trava) {
            aguardando = pausa;
            pausa = null;
        }
        aguardando?.Dispose();
    }

    /// <summary>
    /// Espera a fila terminar. Nos testes usa isto; na tela ninguém espera, porque o
    /// envio corre sem travar o programa.
    /// </summary>
    public async Task Terminar() {
        Task? acabando;
        lock(trava) {
            // Snapshot of fila taken under the lock and awaited outside it, so the lock is never
            // held across an await.
            acabando = fila;
        }
        if(acabando != null) {
            await acabando.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marca de novo para enviar uma gravação que o Portal rejeitou. A recusada não
    /// volta a ser tentada sozinha, porque mandar de novo sem conferir a resposta seria
    /// insistir num erro.
    /// </summary>
    public void TentarDeNovo(Guid id) {
        var gravacao = Achar(id);
        // Unknown ids and any state other than Falhou are ignored silently.
        if(gravacao is null || gravacao.Envio != SituacaoDoEnvio.Falhou) {
            return;
        }
        // The existing Portal identifier is kept, so the resend uses the same id; if the Gravador
        // refuses the write, the loop is not woken.
        if(!gravador.RegistrarEnvio(
            new EnvioDaGravacao(CodigoDoEnvio.aguardando, null, gravacao.Dados.Envio?.IdNoPortal), id)) {
            return;
        }
        lock(trava) {
            // A manual retry starts the backoff from the beginning.
            falhasSeguidas = 0;
        }
        Verificar();
    }

    /// <summary>
    /// Manda de novo uma gravação que o Portal já tinha visto e depois esqueceu. O
    /// identificador dela no Portal fica o mesmo.
    /// </summary>
    public void EnviarDeNovo(Guid id) {
        var gravacao = Achar(id);
        // Only recordings whose state is ForaDoPortal qualify; everything else is left untouched.
        if(gravacao is null || gravacao.Envio != SituacaoDoEnvio.ForaDoPortal) {
            return;
        }
        if(!gravador.RegistrarEnvio(
            new EnvioDaGravacao(CodigoDoEnvio.aguardando, null, gravacao.Dados.Envio?.IdNoPortal), id)) {
            return;
        }
        lock(trava) {
            falhasSeguidas = 0;
        }
        Verificar();
    }

    /// <summary>
    /// Pergunta ao Portal o que ele tem guardado para esta conta e marca as enviadas
    /// que ele já não tem.
    /// </summary>
    public async Task Conferir(CancellationToken cancelamento = default) {
        lock(trava) {
            // A second call while one check runs returns at once instead of checking twice.
            if(conferindo) {
                return;
            }
            conferindo = true;
        }
        try {
            foreach(var gravacao in gravador.Gravacoes) {
                // Only sent recordings that belong to this account's Portal are checked.
                if(gravacao.Envio != SituacaoDoEnvio.Enviada || gravacao.DeOutroPortal(conta.Portal)) {
                    continue;
                }
                // Se o Portal deu outro identificador para a gravação, confere por ele.
                var idNoPortal = gravacao.Dados.Envio?.IdNoPortal ?? gravacao.Id;
                // Tested on every item, so a disconnection partway through ends the check and
                // leaves the remaining recordings as they were.
                if(!conta.Conectada) {
                    return;
                }
                PresencaNoPortal presenca;
                try {
                    presenca = await conta.ComAcesso(
                        acesso => servico.Consultar(idNoPortal, acesso, cancelamento),
                        cancelamento
                    ).ConfigureAwait(false);
                } catch(FalhaDeConta) {
                    // Sem acesso não dá para saber; confere numa próxima vez.
                    return;
                }
                // Só marca se a gravação continua como enviada depois da consulta.
                if(Achar(gravacao.Id)?.Envio == SituacaoDoEnvio.Enviada) {
                    // Só conta o que o Portal disse com certeza.
                    if(presenca == PresencaNoPortal.Ausente) {
                        // The Portal identifier carries over unchanged into the new state.
                        gravador.RegistrarEnvio(
                            new EnvioDaGravacao(CodigoDoEnvio.ausente, null,
                                gravacao.Dados.Envio?.IdNoPortal),
                            gravacao.Id);
                    } else if(presenca == PresencaNoPortal.Apagada) {
                        gravador.RegistrarEnvio(
                            new EnvioDaGravacao(CodigoDoEnvio.apagada, null,
                                gravacao.Dados.Envio?.IdNoPortal),
                            gravacao.Id);
                    }
                }
            }
        } finally {
            // Cleared in finally, so an early return or an exception does not block later checks.
            lock(trava) {
                conferindo = false;
            }
        }
    }

    /// <summary>
    /// Tempo que vale esperar depois da falha número <paramref name="falhas"/> na conexão,
    /// dobrando a cada uma, começando por trinta segundos e parando em meia hora.
    /// </summary>
    public static TimeSpan Espera(int falhas) {
        // Worked values: falhas 1 gives vezes 0 and 30 s; 2 gives 60 s; 3 gives 120 s; 7 gives 30
        // × 64 = 1920 s, cut to 1800. Zero or negative counts behave like the first failure.
        var vezes = falhas - 1;
        if(vezes < 0) {
            vezes = 0;
        }
        // Capping the shift at 10 keeps 1 << vezes at most 1024 for huge counts; the 1800 s cap is
        // already reached from falhas 7.
        if(vezes > 10) {
            vezes = 10;
        }
        double segundos = 30.0 * (1 << vezes);
        if(segundos > 1800.0) {
            segundos = 1800.0;
        }
        return TimeSpan.FromSeconds(segundos);
    }

    private async Task Percorrer() {
        // Yields first, so the body runs after Verificar has left the lock and stored this task in
        // fila.
        await Task.Yield();
        try {
            do {
                lock(trava) {
                    // Cleared before scanning, so any Verificar after this point causes one more
                    // pass.
                    deNovo = false;
                }
                // Each pass first turns recordings left in Enviando back into waiting ones.
                RetomarInterrompidas();
                while(true) {
                    // Sem acesso ou com o envio bloqueado, para.
                    if(!conta.Conectada || EnvioBloqueado()) {
                        break;
                    }
                    var gravacao = Proxima();
                    if(gravacao is null) {
                        break;
                    }
                    var seguir = await Enviar(gravacao).ConfigureAwait(false);
                    // False means a pause ended while disconnected, or a state could not be
                    // written or started; the pass stops and the do-while decides whether to go
                    // again.
                    if(!seguir) {
                        break;
                    }
                }
            } while(DeNovo());
        } finally {
            // Reading deNovo again under the lock covers the gap between the while test and
            // clearing fila: a Verificar that found fila set and only raised deNovo still gets a
            // new loop.
            lock(trava) {
                if(deNovo) {
                    // Chegou um pedido novo enquanto a fila terminava: começa outra volta.
                    fila = Percorrer();
                } else {
                    fila = null;
                }
            }
        }
    }

    private bool DeNovo() {
        lock(trava) {
            return deNovo;
        }
    }

    /// <summary>
    /// Linear scan for the pending recording with the earliest Inicio on this account's Portal;
    /// with equal Inicio the first in Gravacoes order wins, because the comparison is strict.
    /// </summary>
    private Gravacao? Proxima() {
        Gravacao? maisAntiga = null;
        foreach(var candidata in gravador.Gravacoes) {
            if(candidata.Envio != SituacaoDoEnvio.Aguardando || candidata.DeOutroPortal(conta.Portal)) {
                continue;
            }
            if(maisAntiga is null || candidata.Dados.Inicio < maisAntiga.Dados.Inicio) {
                maisAntiga = candidata;
            }
        }
        return maisAntiga;
    }

    /// <summary>
    /// Retorna verdadeiro se a fila pode seguir para a próxima. Em falso, a fila foi
    /// interrompida e fica parada até vir uma verificação nova.
    /// </summary>
    private async Task<bool> Enviar(Gravacao gravacao) {
        // Identifier from an earlier attempt, passed into every state written here so it is never
        // lost.
        var anterior = gravacao.Dados.Envio?.IdNoPortal;
        // Here Registrar's result becomes the loop's continue flag, so a write the Gravador
        // refuses stops the pass.
        if(gravacao.Dados.Fim is null) {
            // Gravação que nunca fechou não tem áudio. Não tenta de novo.
            return Registrar(gravacao.Id, CodigoDoEnvio.falhou, MotivoDoAudio, anterior);
        }
        byte[] audio;
        try {
            audio = gravador.Abrir(gravacao);
        } catch(Exception) {
            // O arquivo sumiu ou ficou inválido depois. Nada que tentar de novo conserte.
            return Registrar(gravacao.Id, CodigoDoEnvio.falhou, MotivoDoAudio, anterior);
        }
        var dados = gravador.ComecarEnvio(gravacao.Id, anterior);
        // A gravação pode ter sido apagada entre abrir o áudio e anotar.
        if(dados?.Fim is null) {
            // Stops the pass without registering anything for this recording.
            return false;
        }
        var pedido = new GravacaoParaEnviar(
            // Se o Portal já deu um identificador, usa esse; senão, o da gravação.
            anterior ?? gravacao.Id,
            dados.Origem,
            dados.Inicio,
            dados.Fim.Value,
            dados.Projeto?.Chave);
        RespostaDoEnvio resposta;
        try {
            resposta = await conta.ComAcesso(
                acesso => servico.Enviar(pedido, audio, acesso, CancellationToken.None)
            ).ConfigureAwait(false);
        } catch(FalhaDeConta) {
            // A gravação volta para a fila e a fila descansa um tempo crescente, para não
            // tentar de novo atrás do outro para sempre quando a ligação está ruim.
            Registrar(gravacao.Id, CodigoDoEnvio.aguardando, null, anterior);
            // When the account is disconnected no pause is taken and the pass ends at once.
            return conta.Conectada && await Pausar().ConfigureAwait(false);
        }
        switch(resposta.Tipo) {
        case TipoDeRespostaDoEnvio.Recebida:
            // Only Recebida resets the failure count; Apagada, Recusada and IdEmUso move on
            // without touching it.
            Registrar(gravacao.Id, CodigoDoEnvio.enviada, null, anterior);
            lock(trava) {
                falhasSeguidas = 0;
            }
            return true;
        case TipoDeRespostaDoEnvio.Apagada:
            // O Portal diz que ela foi apagada lá.
            Registrar(gravacao.Id, CodigoDoEnvio.apagada, null, anterior);
            return true;
        case TipoDeRespostaDoEnvio.Recusada:
            Registrar(gravacao.Id, CodigoDoEnvio.falhou, resposta.Mensagem, anterior);
            return true;
        case TipoDeRespostaDoEnvio.IdEmUso:
            // Example: a first attempt with anterior null gets IdEmUso, so it takes a random Guid
            // and stays waiting; the next pick sends it under that id, and if that collides too it
            // fails with MotivoDoId.
            if(anterior is null) {
                // Sem identificador próprio no Portal: ganha um novo e volta para a fila.
                Registrar(gravacao.Id, CodigoDoEnvio.aguardando, null, Guid.NewGuid());
            } else {
                Registrar(gravacao.Id, CodigoDoEnvio.falhou, MotivoDoId, anterior);
            }
            return true;
        default:
            // Falha de rede ou do Portal. Libera a gravação e descansa um tempo antes
            // de tentar a próxima, crescendo até um tempo máximo.
            Registrar(gravacao.Id, CodigoDoEnvio.aguardando, null, anterior);
            return await Pausar().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Notifies AoConcluir only for final outcomes: enviada with a null reason, falhou with the
    /// given reason or the default Falhou text. Waiting and apagada states notify no one. Returns
    /// whether the Gravador accepted the write.
    /// </summary>
    private bool Registrar(Guid id, CodigoDoEnvio situacao, string? motivo, Guid? idNoPortal) {
        var registrado = gravador.RegistrarEnvio(
            new EnvioDaGravacao(situacao, motivo, idNoPortal), id);
        if(situacao == CodigoDoEnvio.enviada) {
            AoConcluir?.Invoke(id, null);
        } else if(situacao == CodigoDoEnvio.falhou) {
            AoConcluir?.Invoke(id, motivo ?? EnvioDaGravacao.Texto(SituacaoDoEnvio.Falhou));
        }
        return registrado;
    }

    /// <summary>
    /// Each call raises falhasSeguidas and waits Espera of the new count; a cancel from Verificar
    /// ends the wait early without error. Returns whether the account is still connected.
    /// </summary>
    private async Task<bool> Pausar() {
        TimeSpan espera;
        CancellationTokenSource fonte;
        lock(trava) {
            falhasSeguidas++;
            espera = Espera(falhasSeguidas);
            pausa = new CancellationTokenSource();
            fonte = pausa;
        }
        try {
            await esperar(espera, fonte.Token).ConfigureAwait(false);
        } catch(OperationCanceledException) {
            // Reencadeou: pode voltar a tentar logo.
        } finally {
            lock(trava) {
                // Clears pausa only if it still holds this source, so it never drops a newer one.
                if(ReferenceEquals(pausa, fonte)) {
                    pausa = null;
                }
            }
        }
        return conta.Conectada;
    }

    /// <summary>
    /// Called from the constructor and at the start of every pass; each Enviando recording becomes
    /// aguardando and keeps its Portal identifier.
    /// </summary>
    private void RetomarInterrompidas() {
        foreach(var g in gravador.Gravacoes) {
            if(g.Envio == SituacaoDoEnvio.Enviando) {
                gravador.RegistrarEnvio(new EnvioDaGravacao(CodigoDoEnvio.aguardando, null, g.Dados.Envio?.IdNoPortal), g.Id);
            }
        }
    }

    /// <summary>
    /// Linear search by local Id that returns null for unknown ids; callers use it to read the
    /// current state again instead of trusting an older object.
    /// </summary>
    private Gravacao? Achar(Guid id) {
        foreach(var g in gravador.Gravacoes) {
            if(g.Id == id) {
                return g;
            }
        }
        return null;
    }
}
