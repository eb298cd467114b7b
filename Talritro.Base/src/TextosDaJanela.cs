/*
 * Supplies the app's fixed interface texts and the functions that build texts from the sign-in
 * state, a recording, a count or a name. The sign-in texts switch on SituacaoDaTela, and any value
 * a switch does not name gets the signed-out wording. It also wraps text into lines with a
 * measuring function supplied by the caller, and picks the two avatar initials.
 */
using System.Globalization;

namespace Talritro.Base;

/// <summary>
/// Os textos do app e as combinações que a tela monta com o estado.
/// </summary>
public static class TextosDaJanela
{
	/// <summary>O produto da aba do navegador, o texto ao lado do ícone e o nome na janela.</summary>
	public const String Produto = "Talritro Gantt";

	/// <summary>A marca, repetida no rodapé e na versão.</summary>
	public const String Marca = "Agents Hub";

	public const String Gravacoes = "Gravações";

	public const String Preferencias = "Preferências";

	public const String Geral = "Geral";

	public const String Gravacao = "Gravação";

	public const String Notificacoes = "Notificações";

	public const String Sobre = "Sobre";

	public const String Conta = "Conta";

	public const String GravarAutomaticamente = "Gravar reuniões automaticamente";

	public const String GravacoesNesteComputador = "Gravações neste computador";

	public const String NenhumaGravacao = "Nenhuma gravação ainda.";

	public const String Pronto = "Pronto";

	public const String Enviando = "Enviando";

	public const String Iniciar = "Iniciar gravação";

	public const String Parar = "Parar";

	public const String PararEDescartar = "Parar e descartar";

	public const String EnviarDeNovo = "Enviar de novo";

	public const String Apagar = "Apagar deste computador";

	public const String ForaDoPortal = "O Portal não tem mais esta gravação. Ela continua neste computador.";

	public const String DeOutroPortal = "Gravada para outro Portal. Fica neste computador e não é enviada.";

	public const String OutroPortal = "Outro Portal";

	public const String AbrirComOWindows = "Abrir com o Windows";

	public const String AbrirComOWindowsDescricao = "O Talritro Gantt abre sozinho e fica na área de notificação.";

	public const String Microfone = "Microfone";

	public const String SemPermissaoDoMicrofone = "Falta a permissão do microfone.";

	public const String GravandoSemMicrofone = "Gravando sem microfone. A sua voz entra assim que um microfone for conectado.";

	public const String MicrofoneDescricao = "Permissão para gravar a sua voz. O app usa o microfone escolhido no Windows.";

	public const String AbrirConfiguracoes = "Abrir Configurações";

	public const String Consentimento = "Antes de gravar, avise os participantes de que a reunião será gravada.";

	public const String GravacoesCifradas = "As gravações ficam neste computador, cifradas, e vão sozinhas para o Agents Hub.";

	public const String AbrirNoNavegador = "Abrir no navegador";

	public const String SemSessao = "Entre para gravar";

	public const String FecharOApp = "Fechar o app";

	public const String GravarReuniao = "Gravar reunião";

	public const String AgoraNao = "Agora não";

	public const String Gravar = "Gravar";

	public const String ConfirmarSairTitulo = "Sair do Agents Hub?";

	public const String ConfirmarSairBotao = "Sair";

	public const String ConfirmarSairApagando = "Sair e apagar as gravações deste computador";

	public const String ConfirmarSairMensagem = "As suas gravações neste computador ficam trancadas até você entrar de novo, e as que aguardam envio vão ao Portal quando você voltar. Apagar não tem como desfazer; o que já está no Portal continua lá.";

	public const String ConfirmarApagarTitulo = "Apagar esta gravação deste computador?";

	public const String Cancelar = "Cancelar";

	public const String AbrirNoPortal = "Abrir no Portal";

	public const String TentarDeNovo = "Tentar de novo";

	public const String ProjetoPadrao = "Projeto padrão";

	public const String AudioDoComputador = "Áudio do computador";

	public const String AudioDoComputadorDescricao = "Grava também o som do computador (a voz dos outros na reunião).";

	/// <summary>A largura do rodapé na coluna da esquerda.</summary>
	public const Double LarguraDoRodape = 132;

	/// <summary>
	/// Joins duration, origin, size and project name with ' · ' in that order. The type is written
	/// with its namespace because, inside this class, Gravacao names the string constant above.
	/// </summary>
	public static String DescricaoDaGravacao(Gravacao gravacao)
	{
		return Gravador.Tempo(gravacao.Duracao) + " · " + gravacao.Origem + " · " + Talritro.Base.Gravacao.TextoDoTamanho(gravacao.Tamanho) + " · " + Projetos.Nome(gravacao.Dados.Projeto);
	}

	/// <summary>
	/// A entrada na coluna da direita. Enquanto espera o navegador, a ação é cancelar.
	/// </summary>
	public static (String titulo, String descricao, String acao) Entrada(SituacaoDaTela situacao)
	{
		// Conectada also falls to the default branch, so only Entrando changes these texts.
		return situacao switch
		{
			SituacaoDaTela.Entrando => ("Autorize no navegador", "Esta janela muda sozinha quando você voltar.", Cancelar),
			_ => ("Entre no Agents Hub", "Para gravar, entre com a sua conta da Serra Azul Sistemas. O navegador abre para você autorizar este computador.", "Entrar"),
		};
	}

	/// <summary>O rodapé da coluna da esquerda: o nome e a situação da conexão.</summary>
	public static (String nome, String situacao) Rodape(SituacaoDaTela situacao, String? nome)
	{
		// A missing name shows as empty text when connected.
		return situacao switch
		{
			SituacaoDaTela.Entrando => ("Entrando…", "Autorize no navegador"),
			SituacaoDaTela.Conectada => (nome ?? String.Empty, "Conectado ao Agents Hub"),
			_ => ("Entrar no Agents Hub", "Desconectado"),
		};
	}

	/// <summary>
	/// Quebra o texto em linhas que cabem na largura, palavra a palavra. Se a última linha
	/// ficar com uma palavra só, traz para ela a última palavra da anterior, quando couber.
	/// </summary>
	public static IReadOnlyList<String> QuebrarComoNoMac(String texto, Double largura, Func<String, Double> medir)
	{
		List<String> linhas = [];

		// Greedy fill: each word joins the last line if the measured result fits, otherwise it
		// starts a new line. A word wider than the limit still gets a line of its own, and empty
		// text gives no lines.
		foreach (String palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			if (linhas.Count > 0 && medir(linhas[^1] + " " + palavra) <= largura)
			{
				linhas[^1] += " " + palavra;
			}
			else
			{
				linhas.Add(palavra);
			}
		}

		// Example: if 'a bb' fits but 'a bb c' does not, 'a bb c' first gives 'a bb' and 'c';
		// since 'bb c' fits, the lone 'c' takes 'bb' and the lines become 'a' and 'bb c'.
		if (linhas.Count > 1 && !linhas[^1].Contains(' '))
		{
			Int32 corte = linhas[^2].LastIndexOf(' ');

			// corte > 0 requires the previous line to keep at least one word, and only one word
			// ever moves.
			if (corte > 0 && medir(linhas[^2][(corte + 1)..] + " " + linhas[^1]) <= largura)
			{
				linhas[^1] = linhas[^2][(corte + 1)..] + " " + linhas[^1];
				linhas[^2] = linhas[^2][..corte];
			}
		}

		return linhas;
	}

	/// <summary>O mesmo texto a partir do menu, onde não há caixa de ação.</summary>
	public static (String titulo, String? subtitulo) ContaNoMenu(SituacaoDaTela situacao, String? nome)
	{
		// The subtitle is null except when connected.
		return situacao switch
		{
			SituacaoDaTela.Entrando => ("Cancelar a entrada", null),
			SituacaoDaTela.Conectada => (nome ?? String.Empty, "Conectado ao Agents Hub"),
			_ => ("Entrar no Agents Hub", null),
		};
	}

	/// <summary>
	/// O título, a descrição e a ação da seção Conta.
	/// </summary>
	public static (String titulo, String descricao, String acao) ContaNaSecao(SituacaoDaTela situacao, String? nome)
	{
		// The action texts reuse Cancelar and ConfirmarSairBotao, so renaming those changes this
		// section too.
		return situacao switch
		{
			SituacaoDaTela.Entrando => (Marca, "Autorize no navegador. Esta janela muda sozinha quando você voltar.", Cancelar),
			SituacaoDaTela.Conectada => (nome ?? String.Empty, "Este computador está conectado ao Agents Hub. A sessão também aparece em Minhas sessões, no Portal.", ConfirmarSairBotao),
			_ => (Marca, "Entre com a sua conta do Agents Hub. O navegador abre para você autorizar este computador.", "Entrar"),
		};
	}

	/// <summary>
	/// True gives the automatic-recording explanation, false the ask-first one.
	/// </summary>
	public static String Explicacao(Boolean automatico)
	{
		return automatico
			? "Ao detectar uma reunião no Teams, no Zoom ou no navegador, começa a gravar e avisa. Para sozinho quando ela termina."
			: "Ao detectar uma reunião, pergunta antes de gravar.";
	}

	/// <summary>O rótulo do que falta enviar; nada quando não há pendência.</summary>
	public static String? Aguardando(Int32 quantidade)
	{
		// Zero or less gives null, so no label is shown; 3 gives '3 aguardando envio', with the
		// number formatted in the invariant culture.
		return quantidade <= 0 ? null : quantidade.ToString(CultureInfo.InvariantCulture) + " aguardando envio";
	}

	public static String ReuniaoDetectadaNo(String app)
	{
		return "Reunião detectada no " + app;
	}

	public static String Versao(String versao)
	{
		// Joins the given version, the brand constant and the company name with ' · '.
		return "Versão " + versao + " · " + Marca + " · Serra Azul Sistemas";
	}

	public static String PortalEmUso(Uri portal)
	{
		// AbsoluteUri gives the normalized full address, so a bare host shows with a trailing
		// slash.
		return "Portal: " + portal.AbsoluteUri;
	}

	public static String ConfirmarApagarMensagem(String titulo)
	{
		// The given title leads the message, before the fixed warning.
		return titulo + ": o áudio e os dados serão apagados deste computador. O que já está no Portal continua lá. Não dá para desfazer.";
	}

	/// <summary>
	/// As duas letras do quadrado do avatar: a inicial da primeira e da última palavra
	/// do nome que começam com letra. Sem nenhuma, fica o ponto de interrogação.
	/// </summary>
	public static String Iniciais(String nome)
	{
		List<String> palavras = [];

		// Empty entries are removed, so every word has a first character to test.
		foreach (String palavra in nome.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			// Words starting with a digit or symbol are skipped, e.g. '1 alpha beta' gives 'AB'.
			if (Char.IsLetter(palavra[0]))
			{
				palavras.Add(palavra);
			}
		}

		if (palavras.Count == 0)
		{
			return "?";
		}

		String primeira = palavras[0][..1];
		// A single word gives one letter: 'alpha' gives 'A', while 'alpha beta gamma' gives 'AG'.
		String ultima = palavras.Count > 1 ? palavras[^1][..1] : String.Empty;

		// Upper-cased without the current culture, so the result does not change with the system
		// language.
		return (primeira + ultima).ToUpperInvariant();
	}
}
