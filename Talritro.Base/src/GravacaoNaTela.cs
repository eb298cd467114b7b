/*
 * Holds one recording as the recordings list shows it: its display texts, the actions it offers,
 * and its project and playback state. The constructor fixes every value. The project name and the
 * playback button text are computed from Projeto and Tocando on each read.
 */
namespace Talritro.Base;

/// <summary>
/// Um item da caixa das gravações, com o que a tela mostra e as ações que ela oferece.
/// </summary>
public sealed class GravacaoNaTela
{
	/// <summary>
	/// The short form leaves the description empty, offers no retry, has no portal address or
	/// project, does not allow changing the project and is not playing.
	/// </summary>
	public GravacaoNaTela(Guid id, String titulo, String situacao, String? motivo, String? observacao, Boolean podeEnviarDeNovo)
		: this(id, titulo, String.Empty, situacao, motivo, observacao, podeEnviarDeNovo, false, null, false, null, false) { }

	public GravacaoNaTela(
		Guid id,
		String titulo,
		String descricao,
		String situacao,
		String? motivo,
		String? observacao,
		Boolean podeEnviarDeNovo,
		Boolean podeTentarDeNovo,
		Uri? noPortal,
		Boolean podeMudarProjeto,
		ProjetoDoApp? projeto,
		Boolean tocando)
	{
		Id = id;
		Titulo = titulo;
		Descricao = descricao;
		Situacao = situacao;
		Motivo = motivo;
		Observacao = observacao;
		PodeEnviarDeNovo = podeEnviarDeNovo;
		PodeTentarDeNovo = podeTentarDeNovo;
		NoPortal = noPortal;
		PodeMudarProjeto = podeMudarProjeto;
		Projeto = projeto;
		Tocando = tocando;
	}

	public Guid Id { get; }

	public String Titulo { get; }

	public String Descricao { get; }

	public String Situacao { get; }

	public String? Motivo { get; }

	public String? Observacao { get; }

	public Boolean PodeEnviarDeNovo { get; }

	public Boolean PodeTentarDeNovo { get; }

	/// <summary>
	/// O endereço da gravação no Portal. Sem ele não há 'Abrir no Portal'.
	/// </summary>
	public Uri? NoPortal { get; }

	/// <summary>
	/// True exactly when NoPortal is set.
	/// </summary>
	public Boolean TemNoPortal => NoPortal is not null;

	public Boolean PodeMudarProjeto { get; }

	public ProjetoDoApp? Projeto { get; }

	/// <summary>O nome do projeto escrito no botão.</summary>
	public String NomeDoProjeto => Projetos.Nome(Projeto);

	public Boolean Tocando { get; }

	public String Ouvir => Reproducao.Botao(Tocando);
}
