/*
 * Runs one recording at a time and keeps the list of stored recordings. Gravar saves the metadata,
 * opens the encrypted writer and the capture, and writes the M4A header. After that, AoQuadro
 * appends a fragment for each captured frame, and Parar or Descartar closes everything and keeps
 * or deletes the result. Pulso is meant to be called periodically to stop a broken recording.
 * Every change ends in Recarregar, which reopens the vault, applies the retention period and then
 * fires AoMudar for the windows.
 */
namespace Talritro.Base;

/// <summary>
/// A gravação que vive neste computador: o guarda, a captura e o estado
/// que os dois mostram.
///
/// O cofre é lido a cada operação, e uma falha ao lê-lo não derruba a
/// lista: ela só fica vazia até o cofre abrir.
/// </summary>
public sealed class Gravador
{
    private readonly Guarda guarda;
    private readonly Func<Cofre> cofre;
    private readonly ICaptura captura;
    private readonly Func<DateTimeOffset> relogio;
    private Guid? atual;
    private MontadorDeM4a? montador;
    private EscritaCifrada? escrita;
    private Cofre? cofreAtual;
    /// <summary>
    /// Guards the in-progress state (atual, montador, escrita, cofreAtual, Gravando, ProjetoAtual)
    /// between the public calls and the capture's AoQuadro callback.
    /// </summary>
    private readonly object trava = new();

    public Gravador(Guarda guarda, Func<Cofre> cofre, ICaptura captura, Func<DateTimeOffset>? relogio = null)
    {
        this.guarda = guarda;
        this.cofre = cofre;
        this.captura = captura;
        this.relogio = relogio ?? (() => DateTimeOffset.UtcNow);
        // Fills Gravacoes at once so the window has a list before any operation runs.
        Recarregar();
    }

    /// <summary>Gravações vistas no último recarregar.</summary>
    public IReadOnlyList<Gravacao> Gravacoes { get; private set; } = Array.Empty<Gravacao>();

    /// <summary>Se há gravação correndo agora.</summary>
    public bool Gravando { get; private set; }

    /// <summary>
    /// O aviso do que apareceu durante a gravação, como a falta do
    /// microfone ou uma falha da captura, para a janela ler daqui.
    /// </summary>
    public string? Alerta { get; private set; }

    /// <summary>Se entrou na conta deste computador. Sem isso nenhuma
    /// gravação começa.</summary>
    public Func<bool> Autorizado { get; set; } = () => false;

    /// <summary>
    /// Há quantos dias as gravações ficam guardadas, ou <c>null</c> se
    /// ficam para sempre. Lido a cada recarregar, para que trocar de
    /// plano mude o que já está aqui sem reiniciar.
    /// </summary>
    public Func<int?> PrazoDeGuardaDias { get; set; } = () => null;

    /// <summary>
    /// O Portal da conta deste computador: o que decide se uma gravação
    /// é deste Portal ou de outro. Uma de outro Portal não conta como
    /// aguardando envio nem vence pelo prazo.
    /// </summary>
    public Uri? Portal { get; set; }

    /// <summary>
    /// O projeto escolhido para a próxima gravação, lido ao começar.
    /// <c>null</c> vale o do computador.
    /// </summary>
    public Func<ProjetoDoApp?> ProjetoDaNova { get; set; } = () => null;

    /// <summary>
    /// O projeto da gravação em curso, ou <c>null</c> para o do
    /// computador.
    /// </summary>
    public ProjetoDoApp? ProjetoAtual { get; private set; }

    /// <summary>Chamado quando a gravação em curso é guardada ao parar.</summary>
    public Action? AoGuardar { get; set; }

    /// <summary>
    /// Chamado quando algo muda nas gravações e as janelas precisam se
    /// redesenhar.
    /// </summary>
    public Action? AoMudar { get; set; }

    /// <summary>O texto da situação para a janela, incluindo o tempo da gravação.</summary>
    public string Texto
    {
        get
        {
            if (!Gravando || atual is null)
                return TextosDaJanela.Pronto;
            // Defaults to now, giving 00:00 if the start cannot be found in the list or read from
            // the guard.
            var horaInicial = relogio();
            foreach (var g in Gravacoes)
            {
                if (g.Id == atual)
                    horaInicial = g.Dados.Inicio;
            }
            // A gravação em curso pode ainda não estar em Gravacoes, então o
            // início vem da gravação lida direto do guarda.
            var emCurso = EmCurso();
            if (emCurso is not null)
                horaInicial = emCurso.Inicio;
            var passou = relogio() - horaInicial;
            // Clamped so that a clock reading earlier than the start shows 00:00 and not a
            // negative time.
            if (passou < TimeSpan.Zero)
                passou = TimeSpan.Zero;
            return "Gravando · " + Tempo(passou);
        }
    }

    /// <summary>O tempo da gravação: minutos e segundos, ou a hora inteira quando passa dela.</summary>
    public static string Tempo(TimeSpan passou)
    {
        // Fractions are truncated. For example, 59.9 s gives "00:59", and 3725 s gives "1:02:05"
        // with no leading zero on the hours.
        var segundos = (long)passou.TotalSeconds;
        var cultura = System.Globalization.CultureInfo.InvariantCulture;
        return segundos < 3600
            ? string.Format(cultura, "{0:00}:{1:00}", segundos / 60, segundos % 60)
            : string.Format(cultura, "{0}:{1:00}:{2:00}", segundos / 3600, segundos / 60 % 60, segundos % 60);
    }

    /// <summary>O nome da ação principal, para o botão da janela.</summary>
    public string Acao => Gravando ? TextosDaJanela.Parar : TextosDaJanela.Iniciar;

    /// <summary>Quantas gravações ainda faltam enviar, para a janela avisar.</summary>
    public int AguardandoEnvio
    {
        get
        {
            // Counts only recordings that have not been sent, belong to this Portal and have an
            // end time. The one still recording has no Fim and is left out.
            var quantas = 0;
            foreach (var gravacao in Gravacoes)
            {
                if (gravacao.Envio != SituacaoDoEnvio.Aguardando)
                    continue;
                if (gravacao.DeOutroPortal(Portal))
                    continue;
                if (gravacao.Dados.Fim is not null)
                    quantas++;
            }
            return quantas;
        }
    }

    /// <summary>
    /// Começa uma gravação, guardando o nome do app que a iniciou, se
    /// houver. Se já há gravação ou a conta não está autorizada, nada
    /// acontece.
    /// </summary>
    public void Gravar(string? app = null)
    {
        lock (trava)
        {
            if (Gravando || !Autorizado())
                return;
            Cofre? c;
            // Without the vault nothing is created. Only the alert is set, and the list is not
            // reloaded.
            try { c = cofre(); }
            catch (Exception) { Alerta = "Não foi possível abrir o cofre das gravações."; return; }
            var id = Guid.NewGuid();
            var dados = new DadosDaGravacao(
                id: id,
                origem: "windows",
                inicio: relogio(),
                fim: null,
                envio: null,
                portal: Portal?.AbsoluteUri,
                app: app,
                projeto: ProjetoDaNova());
            // abriu records that Preparar succeeded, so the rollback stops the capture only when
            // it was actually prepared.
            EscritaCifrada? esc = null; var abriu = false;
            try
            {
                // Guarda e escritor antes do captador: se o arquivo não abre,
                // a captura nem começa.
                guarda.Salvar(dados, c);
                esc = guarda.Escrita(id, c);
                var formato = captura.Preparar();
                abriu = true;
                montador = new MontadorDeM4a(formato);
                // The M4A header must land first, because every later frame is appended after it.
                // A failed write throws into the rollback below.
                if (!esc.Acrescentar(montador.Inicio()))
                    throw new FalhaDeGravacao("Não foi possível guardar a gravação.");
                // The state is set before Iniciar so that frames reaching AoQuadro pass its
                // checks. AoQuadro also takes this same lock, so it waits until Gravar finishes.
                atual = id;
                ProjetoAtual = dados.Projeto;
                escrita = esc;
                cofreAtual = c;
                Gravando = true;
                captura.Iniciar(AoQuadro);
            }
            catch (Exception)
            {
                // The rollback deletes the metadata already saved and clears all state, so a
                // failed start leaves no recording behind. The capture's own failure text is
                // preferred for the alert.
                if (abriu)
                    captura.Parar();
                try { esc?.Fechar(); } catch (Exception) { }
                guarda.Apagar(id);
                montador = null;
                escrita = null;
                cofreAtual = null;
                atual = null;
                Gravando = false;
                Alerta = captura.Falha ?? "Não foi possível iniciar a gravação.";
                return;
            }
            // The capture's warning goes in first. ConferirMicrofone adds the missing-microphone
            // alert only when this is null.
            Alerta = captura.Aviso;
            ConferirMicrofone();
        }
        // Reloads and notifies outside the lock, after a successful start only.
        Recarregar();
        AoMudar?.Invoke();
    }

    /// <summary>Para a gravação em curso e guarda o momento do fim.</summary>
    public void Parar()
    {
        EscritaCifrada? esc;
        Cofre? c;
        Guid parado;
        DadosDaGravacao? dados;
        lock (trava)
        {
            if (!Gravando || atual is null || escrita is null || cofreAtual is null)
                return;
            // The state is cleared under the lock, so any frame arriving after this is dropped by
            // AoQuadro. The vault is copied out so the metadata can still be saved.
            parado = atual.Value;
            esc = escrita;
            c = cofreAtual;
            Gravando = false;
            atual = null;
            escrita = null;
            cofreAtual = null;
            montador = null;
            // The metadata is read while the vault reference is still held. If the read fails, the
            // end time is not saved, but the audio file is still closed.
            dados = LerEmCurso(parado, c);
        }
        captura.Parar();
        // A close that fails (say, on what a failed write left behind) still lets the end time
        // be saved, the list reload and the notices fire.
        var fechou = true;
        try { esc.Fechar(); } catch (Exception) { fechou = false; }
        if (dados is not null)
        {
            dados.Fim = relogio();
            try
            {
                guarda.Salvar(dados, c);
                // A successful save clears the recording's alerts, such as a microphone warning,
                // unless the audio failed to close.
                Alerta = fechou ? null : "Não foi possível guardar a gravação.";
            }
            catch (Exception)
            {
                Alerta = "Não foi possível guardar a gravação.";
            }
        }
        // AoGuardar fires even when the metadata could not be saved.
        Recarregar();
        AoGuardar?.Invoke();
        AoMudar?.Invoke();
    }

    /// <summary>
    /// Para a gravação em curso sem guardá-la: o mesmo caminho que Parar,
    /// mas a gravação é apagada.
    /// </summary>
    public void Descartar()
    {
        EscritaCifrada? esc;
        Guid parado;
        lock (trava)
        {
            // Unlike Parar, this does not require cofreAtual, since nothing is saved.
            if (!Gravando || atual is null || escrita is null)
                return;
            parado = atual.Value;
            esc = escrita;
            Gravando = false;
            atual = null;
            escrita = null;
            cofreAtual = null;
            montador = null;
        }
        captura.Parar();
        // Close errors are ignored because the recording is deleted right after.
        try { esc.Fechar(); } catch (Exception) { }
        guarda.Apagar(parado);
        Alerta = null;
        Recarregar();
        AoMudar?.Invoke();
    }

    /// <summary>Apaga o aviso que a janela já mostrou.</summary>
    public void EsquecerAlerta() => Alerta = null;

    /// <summary>
    /// A conferência periódica da gravação em curso: se a captura falhou
    /// ou a escrita não gravou, para a gravação e avisa; senão, confere o
    /// microfone.
    /// </summary>
    public void Pulso()
    {
        if (!Gravando)
            return;
        // The recording stops when the capture reports a failure or the writer reports Escreveu
        // false. The capture's text is preferred over the generic one, and it is set after Parar,
        // whose successful save clears the recording's alerts.
        if (captura.Falha is not null || escrita is { Escreveu: false })
        {
            var falha = captura.Falha ?? "Não foi possível guardar a gravação.";
            Parar();
            Alerta = falha;
            return;
        }
        ConferirMicrofone();
    }


    /// <summary>
    /// Acende o aviso quando o microfone some, se não há outro aviso, e o
    /// apaga quando ele volta.
    /// </summary>
    private void ConferirMicrofone()
    {
        var disponivel = captura.MicrofoneDisponivel;
        // The microphone alert is removed only when it is the exact text set here, so any other
        // alert stays until it is cleared.
        if (!disponivel && Alerta is null)
            Alerta = TextosDaJanela.GravandoSemMicrofone;
        else if (disponivel && Alerta == TextosDaJanela.GravandoSemMicrofone)
            Alerta = null;
    }

    /// <summary>
    /// Apaga uma gravação guardada e recarrega a lista. Se for a que está
    /// gravando, para antes.
    /// </summary>
    public void Apagar(Guid id)
    {
        // Stops first, so the file is closed and saved before the guard deletes it.
        if (Gravando && id == atual)
            Parar();
        guarda.Apagar(id);
        Recarregar();
        AoMudar?.Invoke();
    }

    /// <summary>
    /// Muda o projeto de uma gravação: da gravação em curso, sem
    /// <paramref name="id"/> ou com o dela, ou de uma gravação já guardada
    /// cujo projeto ainda pode mudar.
    /// </summary>
    public void MudarProjeto(ProjetoDoApp? projeto, Guid? id = null)
    {
        lock (trava)
        {
            // No id, or the id of the running recording, changes the recording in progress through
            // the vault it was opened with.
            if (id is null || id == atual)
            {
                // Nothing changes, and no reload happens, when there is no recording running or
                // its metadata cannot be read.
                if (atual is null || cofreAtual is null || LerEmCurso(atual.Value, cofreAtual) is not { } dados)
                    return;
                dados.Projeto = projeto;
                try
                {
                    guarda.Salvar(dados, cofreAtual);
                    ProjetoAtual = projeto;
                }
                catch (Exception) { return; }
            }
            else
            {
                Gravacao? encontrada = null;
                foreach (var g in Gravacoes)
                {
                    if (g.Id == id)
                        encontrada = g;
                }
                // Only a recording from the last reload whose project can still change is
                // considered. An unknown id is ignored.
                if (encontrada is null || !encontrada.ProjetoMuda)
                    return;
                try
                {
                    var c = cofre();
                    var dados = guarda.Ler(encontrada.Id, c);
                    // Confere de novo sobre os dados lidos agora.
                    if (!new Gravacao(dados, encontrada.Tamanho).ProjetoMuda)
                        return;
                    dados.Projeto = projeto;
                    guarda.Salvar(dados, c);
                }
                catch (Exception) { return; }
            }
        }
        // Reached only after a successful save. Every early return above skips the reload and the
        // notice.
        Recarregar();
        AoMudar?.Invoke();
    }

    /// <summary>Abre o áudio de uma gravação para escutar, com o cofre.</summary>
    public byte[] Abrir(Gravacao gravacao) => guarda.Abrir(gravacao.Id, cofre());

    /// <summary>
    /// Guarda a situação do envio de uma gravação, com o momento do envio
    /// quando ela foi enviada e ele não veio. Falso se não pôde guardar.
    /// </summary>
    public bool RegistrarEnvio(EnvioDaGravacao envio, Guid id) => Registrar(envio, id) is not null;

    /// <summary>
    /// Guarda o envio como enviando e devolve os dados da gravação, ou
    /// <c>null</c> se não pôde guardar.
    /// </summary>
    public DadosDaGravacao? ComecarEnvio(Guid id, Guid? idNoPortal) =>
        Registrar(new EnvioDaGravacao(CodigoDoEnvio.enviando, null, idNoPortal, null), id);

    public void Recarregar()
    {
        Cofre c;
        try { c = cofre(); }
        catch (Exception)
        {
            // Sem o cofre, a lista fica vazia.
            Gravacoes = Array.Empty<Gravacao>();
            return;
        }
        // While recording, the id in progress is passed to Recuperar; otherwise null is passed.
        guarda.Recuperar(c, Gravando ? atual : null);
        var lista = guarda.Listar(c);
        // As gravações vencidas deste Portal são apagadas neste computador.
        if (PrazoDeGuardaDias() is { } dias)
        {
            var agora = relogio();
            foreach (var gravacao in lista)
            {
                if (!gravacao.DeOutroPortal(Portal) && gravacao.Venceu(dias, agora))
                    guarda.Apagar(gravacao.Id);
            }
            lista = guarda.Listar(c);
        }
        Gravacoes = lista;
    }

    private DadosDaGravacao? Registrar(EnvioDaGravacao envio, Guid id)
    {
        DadosDaGravacao dados;
        try
        {
            lock (trava)
            {
                var c = cofre();
                dados = guarda.Ler(id, c);
                // A sent state without a time is stamped with the recorder's clock. Any other
                // state keeps EnviadaEm as given.
                if (envio.Situacao == CodigoDoEnvio.enviada && envio.EnviadaEm is null)
                    envio = new EnvioDaGravacao(envio.Situacao, envio.Motivo, envio.IdNoPortal, relogio());
                dados = dados.ComEnvio(envio);
                guarda.Salvar(dados, c);
            }
        }
        catch (Exception) { return null; }
        Recarregar();
        AoMudar?.Invoke();
        return dados;
    }

    private void AoQuadro(byte[] quadro)
    {
        lock (trava)
        {
            // Empty frames and frames that arrive after Parar or Descartar are dropped.
            if (!Gravando || escrita is null || montador is null || quadro.Length == 0)
                return;
            // The result of Acrescentar is not checked here. A failed write shows up through
            // Escreveu in Pulso.
            escrita.Acrescentar(montador.Fragmento(quadro));
        }
    }

    /// <summary>
    /// Os dados da gravação em curso, lidos do guarda, ou <c>null</c> se
    /// não há gravação ou não foi possível ler.
    /// </summary>
    private DadosDaGravacao? EmCurso()
    {
        if (atual is null || cofreAtual is null)
            return null;
        return LerEmCurso(atual.Value, cofreAtual);
    }

    private DadosDaGravacao? LerEmCurso(Guid id, Cofre aberto)
    {
        // Any read failure gives null, so Texto and Parar fall back instead of throwing.
        try { return guarda.Ler(id, aberto); }
        catch (Exception) { return null; }
    }
}
