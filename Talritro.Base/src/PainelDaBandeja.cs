/*
 * Builds the ordered list of tray panel items from the screen state and a few flags, leaving the
 * drawing to other code. There are two paths: when not connected, a short sign-in list is returned
 * early; when connected, the list holds the status line, then optional update, upload-warning and
 * meeting blocks, then the main toggle, the discard button and the alert, and always ends with the
 * same footer rows. The account text from TextosDaJanela.ContaNoMenu is computed once and feeds
 * both paths.
 */
namespace Talritro.Base;

/// <summary>
/// O quê e em que ordem os itens do painel da bandeja aparecem. Conteúdo puro: como os itens se
/// desenham fica fora daqui.
/// </summary>
public static class PainelDaBandeja
{
    public static IReadOnlyList<ItemDoPainel> Itens(EstadoDaTela estado, bool gravando, string? alerta, string? reuniao, string? versaoPronta,
        string? envioParado, int aguardandoEnvio, bool esperandoGravacao = false)
    {
        var itens = new List<ItemDoPainel>();
        // Computed before the branch so both paths show the same account label; subconta is only
        // shown in the connected footer.
        var (conta, subconta) = TextosDaJanela.ContaNoMenu(estado.Situacao, estado.Nome);
        // Any situation other than Conectada takes this short list, so the update, meeting, upload
        // and alert arguments are ignored there.
        if (estado.Situacao != SituacaoDaTela.Conectada)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Situacao, TextosDaJanela.SemSessao, Tom: TomDaSituacao.Parado));
            // The failure text appears only in the Desconectada situation and only when Falha is set;
            // other unconnected situations hide it.
            if (estado.Situacao == SituacaoDaTela.Desconectada && estado.Falha is not null)
            {
                itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Aviso, estado.Falha));
            }
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Divisor));
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Linha, conta, Acao: AcaoDoPainel.EntrarOuCancelar));
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.LinhaSecundaria, TextosDaJanela.FecharOApp, Acao: AcaoDoPainel.FecharOApp));
            return itens;
        }

        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Situacao, estado.Texto, Tom: estado.Tom));
        // When an update is ready, esperandoGravacao decides between an explanatory subtitle and
        // the install button, so install is never offered while a recording is awaited.
        if (versaoPronta is not null)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Subtitulo, TextosDaAtualizacao.Pronta(versaoPronta)));
            itens.Add(esperandoGravacao
                ? new ItemDoPainel(TipoDoItemDoPainel.Subtitulo, TextosDaAtualizacao.EsperandoGravacao)
                : new ItemDoPainel(TipoDoItemDoPainel.Botao, TextosDaAtualizacao.Reiniciar, Acao: AcaoDoPainel.Instalar));
        }
        if (envioParado is not null)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Aviso, envioParado));
        }
        if (reuniao is not null)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Subtitulo, TextosDaJanela.ReuniaoDetectadaNo(reuniao)));
            // ParDeBotoes carries the second button's label in Valor and its action in
            // AcaoSecundaria.
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.ParDeBotoes, TextosDaJanela.GravarReuniao, Valor: TextosDaJanela.AgoraNao,
                Acao: AcaoDoPainel.GravarReuniao, AcaoSecundaria: AcaoDoPainel.AgoraNao));
        }
        // The main toggle is always present in the connected path; its label comes from
        // estado.Acao.
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Botao, estado.Acao, Acao: AcaoDoPainel.Alternar));
        if (gravando)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.BotaoSecundario, TextosDaJanela.PararEDescartar, Acao: AcaoDoPainel.Descartar));
        }
        if (alerta is not null)
        {
            itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Aviso, alerta));
            // Only an exact match on this text adds the settings button, so an alert with any
            // other wording gets no button.
            if (alerta == TextosDaJanela.SemPermissaoDoMicrofone)
            {
                itens.Add(new ItemDoPainel(TipoDoItemDoPainel.BotaoSecundario, TextosDaJanela.AbrirConfiguracoes,
                    Acao: AcaoDoPainel.AbrirConfiguracoes));
            }
        }
        // The footer order is fixed: divider, account, recordings, preferences, then close app.
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Divisor));
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Linha, conta, subconta, Acao: AcaoDoPainel.AbrirConta));
        // Valor carries the pending-upload text built from aguardandoEnvio.
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Linha, TextosDaJanela.Gravacoes, Valor: TextosDaJanela.Aguardando(aguardandoEnvio),
            Acao: AcaoDoPainel.AbrirGravacoes));
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.Linha, TextosDaJanela.Preferencias, Acao: AcaoDoPainel.AbrirPreferencias));
        itens.Add(new ItemDoPainel(TipoDoItemDoPainel.LinhaSecundaria, TextosDaJanela.FecharOApp, Acao: AcaoDoPainel.FecharOApp));
        return itens;
    }
}
