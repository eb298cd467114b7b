/*
 * Keeps the project for new recordings and the choices the window offers. The default is kept
 * through IPreferenciaDoProjeto as the project's JSON, an empty value meaning none. Opcoes always
 * starts with null, the computer's project, followed by the list last read from the Portal through
 * Conta.ComAcesso; AvisoDaLista keeps why the last read failed.
 */
using System.Text.Json;

namespace Talritro.Base;

/// <summary>Os projetos das gravações: o padrão das novas e as opções do Portal.</summary>
public sealed class Projetos
{
    /// <summary>O nome de quando não há projeto escolhido: o Portal decide pelo computador.</summary>
    public const string DoComputador = "Projeto do computador";

    private readonly Conta conta;
    private readonly IServicoDeProjetos servico;
    private readonly IPreferenciaDoProjeto preferencia;
    private IReadOnlyList<ProjetoDoApp> doPortal = Array.Empty<ProjetoDoApp>();

    public Projetos(Conta conta, IServicoDeProjetos servico, IPreferenciaDoProjeto preferencia)
    {
        this.conta = conta;
        this.servico = servico;
        this.preferencia = preferencia;
    }

    /// <summary>O nome escrito no botão do projeto.</summary>
    public static string Nome(ProjetoDoApp? projeto) => projeto?.Nome ?? DoComputador;

    /// <summary>O que a escolha do projeto padrão explica, com e sem conta.</summary>
    public static string Explicacao(bool conectada) => conectada
        ? "As gravações novas vão para este projeto. Sem projeto escolhido, o Portal decide."
        : "Entre para escolher o projeto das gravações novas.";

    /// <summary>O projeto das gravações novas; <see langword="null"/> é o do computador.</summary>
    public ProjetoDoApp? Padrao
    {
        get
        {
            var guardado = preferencia.Ler();
            if (string.IsNullOrEmpty(guardado))
                return null;
            // A value that no longer reads falls back to the computer's project.
            try { return JsonSerializer.Deserialize<ProjetoDoApp>(guardado); }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>As escolhas: o do computador primeiro, depois os do Portal.</summary>
    public IReadOnlyList<ProjetoDoApp?> Opcoes => [null, .. doPortal];

    /// <summary>Por que a última leitura da lista falhou; <see langword="null"/> se deu certo.</summary>
    public string? AvisoDaLista { get; private set; }

    public void Escolher(ProjetoDoApp? projeto) =>
        preferencia.Guardar(projeto is null ? string.Empty : JsonSerializer.Serialize(projeto));

    /// <summary>Lê de novo a lista do Portal com o acesso da conta.</summary>
    public async Task Atualizar(CancellationToken cancelamento = default)
    {
        try
        {
            doPortal = await conta.ComAcesso(acesso => servico.Projetos(acesso, cancelamento), cancelamento).ConfigureAwait(false);
            AvisoDaLista = null;
        }
        catch (FalhaDeConta ex)
        {
            AvisoDaLista = ex.Message;
        }
    }
}
