namespace Talritro.Base;

/// <summary>Um item do painel da bandeja, com o texto, as ações e o tom que ele mostra.</summary>
public sealed record ItemDoPainel(
    TipoDoItemDoPainel Tipo,
    string Texto = "",
    string? Descricao = null,
    string? Valor = null,
    AcaoDoPainel Acao = AcaoDoPainel.Nenhuma,
    AcaoDoPainel AcaoSecundaria = AcaoDoPainel.Nenhuma,
    TomDaSituacao Tom = TomDaSituacao.Pronto);
