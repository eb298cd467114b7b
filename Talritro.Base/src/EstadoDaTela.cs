/*
 * Turns an account and the recorder into the plain data the window shows: the account's connection
 * state and name, one failure text, a status text with its tone, the main button label and one row
 * per recording. De walks the recorder's current list once, builds each row and notes along the
 * way whether any upload is running; then it picks the status. The result is immutable, and
 * ParaLeitura turns it back into text in the same order.
 */
namespace Talritro.Base;

/// <summary>
/// O que a janela mostra, montado a partir da conta e do gravador deste
/// computador.
///
/// Montar é função pura: a mesma conta e o mesmo gravador dão a mesma
/// tela. A lista segue a ordem das gravações como o gravador as tem.
/// </summary>
public sealed class EstadoDaTela
{
    /// <summary>
    /// Private, so De is the only way to build a screen state.
    /// </summary>
    private EstadoDaTela(
        SituacaoDaTela situacao,
        string nome,
        string? falha,
        string texto,
        TomDaSituacao tom,
        string acao,
        IReadOnlyList<GravacaoNaTela> lista)
    {
        Situacao = situacao;
        Nome = nome;
        Falha = falha;
        Texto = texto;
        Tom = tom;
        Acao = acao;
        Lista = lista;
    }

    public SituacaoDaTela Situacao { get; }
    public string Nome { get; }
    public string? Falha { get; }
    public string Texto { get; }
    public TomDaSituacao Tom { get; }
    public string Acao { get; }
    public IReadOnlyList<GravacaoNaTela> Lista { get; }

    /// <summary>
    /// A partir do que o Gravador publica: conta, situação e lista das
    /// gravações. Não recarrega nada — quem chama recarrega antes.
    ///
    /// <paramref name="tocando"/> é a gravação que está tocando, e
    /// <paramref name="opcoesDeProjeto"/> quantas escolhas de projeto há
    /// para oferecer. Só com mais de uma a gravação oferece trocar o
    /// projeto.
    /// </summary>
    public static EstadoDaTela De(Conta conta, Gravador gravador, Guid? tocando = null, int opcoesDeProjeto = 1)
    {
        // Rows are added in the order of gravador.Gravacoes, and nothing here sorts or filters
        // them.
        var itens = new List<GravacaoNaTela>();
        var emCurso = false;
        foreach (var gravacao in gravador.Gravacoes)
        {
            // A recording made for another Portal gets its own label, a warning and no link. It
            // also never offers a project change, whatever its upload state is.
            var doOutro = gravacao.DeOutroPortal(gravador.Portal);
            // Any single row that is uploading is enough to turn the status to "Enviando" below,
            // unless a recording is running.
            emCurso |= gravacao.Envio == SituacaoDoEnvio.Enviando;
            // The failure reason is shown only while the upload is in the failed state. An older
            // reason kept in the data stays hidden once the state moves on.
            var motivo = gravacao.Envio == SituacaoDoEnvio.Falhou
                ? gravacao.Dados.Envio?.Motivo
                : null;
            // The other-Portal warning comes before the no-longer-on-Portal one, so a row never
            // shows both.
            var aviso = doOutro
                ? TextosDaJanela.DeOutroPortal
                : gravacao.Envio == SituacaoDoEnvio.ForaDoPortal
                    ? TextosDaJanela.ForaDoPortal
                    : null;
            itens.Add(new GravacaoNaTela(
                id: gravacao.Id,
                titulo: Gravacao.Titulo(gravacao.Dados.Inicio),
                descricao: TextosDaJanela.DescricaoDaGravacao(gravacao),
                situacao: doOutro
                    ? TextosDaJanela.OutroPortal
                    : TextoDaSituacao(gravacao.Envio),
                motivo: motivo,
                observacao: aviso,
                podeEnviarDeNovo: gravacao.Envio == SituacaoDoEnvio.ForaDoPortal,
                podeTentarDeNovo: gravacao.PodeTentarDeNovo,
                noPortal: doOutro ? null : gravacao.NoPortal(conta.Portal),
                podeMudarProjeto: gravacao.ProjetoMuda && !doOutro && opcoesDeProjeto > 1,
                projeto: gravacao.Dados.Projeto,
                tocando: tocando == gravacao.Id));
        }
        // Any account state other than Entrando or Conectada shows as disconnected.
        var situacao = conta.Estado switch
        {
            EstadoDaConta.Entrando => SituacaoDaTela.Entrando,
            EstadoDaConta.Conectada => SituacaoDaTela.Conectada,
            _ => SituacaoDaTela.Desconectada,
        };
        string texto;
        TomDaSituacao tom;
        // Recording takes precedence over uploading, and uploading over ready. A running recording
        // with an upload in flight shows the recording timer.
        if (gravador.Gravando)
        {
            texto = gravador.Texto;
            tom = TomDaSituacao.Gravando;
        }
        else if (emCurso)
        {
            texto = TextosDaJanela.Enviando;
            tom = TomDaSituacao.Enviando;
        }
        else
        {
            texto = TextosDaJanela.Pronto;
            tom = TomDaSituacao.Pronto;
        }
        // The recorder's alert appears only while the account is connected, and even then an
        // account failure wins. For example, a connected account with no failure shows the
        // microphone warning, and a disconnected one shows only its own failure or nothing.
        return new EstadoDaTela(
            situacao: situacao,
            nome: conta.Nome,
            falha: conta.Conectada ? conta.Falha ?? gravador.Alerta : conta.Falha,
            texto: texto,
            tom: tom,
            acao: gravador.Acao,
            lista: itens);
    }

    /// <summary>
    /// O texto de cada situação do envio, para mostrar.
    /// </summary>
    public static string TextoDaSituacao(SituacaoDoEnvio situacao)
        => EnvioDaGravacao.Texto(situacao);

    /// <summary>
    /// O que a tela diz, em texto: a situação, a conta, o texto e a ação,
    /// e cada gravação como aparece na lista, na ordem da lista.
    /// </summary>
    public string ParaLeitura()
    {
        // One value per line. A null Falha or Motivo appends nothing and leaves an empty line, so
        // the line count per row stays fixed at four. Enums print by name and booleans print as
        // True or False.
        var saida = new System.Text.StringBuilder();
        saida.Append(Situacao).Append('\n');
        saida.Append(Nome).Append('\n');
        saida.Append(Falha).Append('\n');
        saida.Append(Texto).Append('\n');
        saida.Append(Acao).Append('\n');
        foreach (var gravacao in Lista)
        {
            saida.Append(gravacao.Titulo).Append('\n');
            saida.Append(gravacao.Situacao).Append('\n');
            saida.Append(gravacao.Motivo).Append('\n');
            saida.Append(gravacao.PodeEnviarDeNovo).Append('\n');
        }
        return saida.ToString();
    }
}
