/*
 * Runs a small HTTP listener on the loopback address that catches the browser's return from
 * sign-in. Abrir binds a free port, stores the expected state and a completion source under the
 * lock, and starts the accept loop. Esperar then awaits that source. A GET to /retorno whose state
 * matches completes it with the full address, and each connection is answered once and then
 * half-closed. Fechar stops at once, or, after a successful return, keeps the port open for the
 * grace period.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talritro.Base;

/// <summary>
/// Recebe a devolta do navegador num endereço do próprio computador.
/// Sai num único endereço: o do 127.0.0.1, que o Portal aceita.
/// <br/>
/// Não mantém o pedido aberto: lê, responde de uma vez e fecha o socket.
/// </summary>
public sealed class EscutaLocal : IEscutaDeRetorno
{
	/// <summary>
	/// With zero or less, Fechar never delays and stops at once.
	/// </summary>
	public static readonly TimeSpan FolgaPadrao = TimeSpan.FromSeconds(60);

	private static readonly TimeSpan PrazoDoPedido = TimeSpan.FromSeconds(5);

	private const int TamanhoMaximo = 8 * 1024;

	private readonly TimeSpan folga;

	// A autorização corre em paralelo e atravessa await no meio do uso destes campos.
	private readonly Object trava = new();

	private TcpListener? ouvinte;

	private CancellationTokenSource? parada;

	/// <summary>
	/// Completed by the first matching return, or faulted by an accept failure or by Parar; null
	/// before Abrir and after Parar.
	/// </summary>
	private TaskCompletionSource<Uri>? chegada;

	private string estado = String.Empty;

	public EscutaLocal() : this(FolgaPadrao) { }

	public EscutaLocal(TimeSpan folga)
	{
		this.folga = folga;
	}

	/// <summary>
	/// Calling again stops the previous listener and fails its pending wait. Port 0 lets the system
	/// choose a free port, which is returned for the return address; accepting continues in the
	/// background.
	/// </summary>
	public Task<Int32> Abrir(String estado, CancellationToken cancelamento)
	{
		Parar();

		TcpListener escuta = new(IPAddress.Loopback, 0);

		try
		{
			escuta.Start();
		}
		catch (SocketException)
		{
			throw new FalhaDeConta.SemRetorno();
		}

		Int32 porta = ((IPEndPoint)escuta.LocalEndpoint).Port;

		// Ports outside 1024 to 65535 are refused, and the listener is stopped first so it is not
		// left open.
		if (porta < 1024 || porta > 65535)
		{
			escuta.Stop();
			throw new FalhaDeConta.SemRetorno();
		}

		TaskCompletionSource<Uri> espera = new(TaskCreationOptions.RunContinuationsAsynchronously);
		CancellationTokenSource fim = new();

		// The four fields are set together, so Resposta never pairs a new state with an old
		// completion source.
		lock (trava)
		{
			ouvinte = escuta;
			parada = fim;
			this.estado = estado;
			chegada = espera;
		}

		Aceitar(escuta, espera, fim.Token);

		return Task.FromResult(porta);
	}

	/// <summary>
	/// Cancelling the token ends only this wait; a later call can still receive the same return.
	/// </summary>
	public Task<Uri> Esperar(CancellationToken cancelamento)
	{
		TaskCompletionSource<Uri>? espera;

		lock (trava)
		{
			espera = chegada;
		}

		if (espera == null)
		{
			throw new FalhaDeConta.SemRetorno();
		}

		return Esperar(espera, cancelamento);
	}

	/// <summary>
	/// Only a successful return with a positive grace period delays the stop; otherwise Parar runs
	/// now and a pending wait fails with OperationCanceledException.
	/// </summary>
	public void Fechar()
	{
		TaskCompletionSource<Uri>? espera;
		TcpListener? escuta;
		CancellationTokenSource? fim;

		lock (trava)
		{
			espera = chegada;
			escuta = ouvinte;
			fim = parada;
		}

		if (espera != null && espera.Task.IsCompletedSuccessfully && escuta != null && folga > TimeSpan.Zero)
		{
			_ = PararDepois(escuta, fim);
		}
		else
		{
			Parar();
		}
	}

	/// <summary>
	/// Larga o porto mais tarde, enquanto o navegador termina de ler a página.
	/// Fechar na hora encerraria o pedido em curso com uma reinicialização.
	/// Se outra escuta abriu nesse intervalo, não faz nada.
	/// </summary>
	private async Task PararDepois(TcpListener escuta, CancellationTokenSource? fim)
	{
		await Task.Delay(folga).ConfigureAwait(false);

		lock (trava)
		{
			if (!ReferenceEquals(ouvinte, escuta))
			{
				return;
			}
		}

		Parar();
		fim?.Dispose();
	}

	/// <summary>
	/// Fecha a escuta atual e larga quem ainda esperava por ela.
	/// </summary>
	private void Parar()
	{
		TaskCompletionSource<Uri>? espera;
		TcpListener? escuta;
		CancellationTokenSource? fim;

		lock (trava)
		{
			escuta = ouvinte;
			espera = chegada;
			fim = parada;
			ouvinte = null;
			chegada = null;
			parada = null;
		}

		try
		{
			// Cancelling before Stop matters: when the stopped listener throws, the accept loop
			// sees the cancelled token and leaves the wait alone.
			fim?.Cancel();
		}
		catch (ObjectDisposedException) { }

		try
		{
			escuta?.Stop();
		}
		catch (SocketException) { }

		espera?.TrySetException(new OperationCanceledException());
	}

	static async Task<Uri> Esperar(TaskCompletionSource<Uri> espera, CancellationToken cancelamento)
	{
		/*
		 * A chegada nunca é cancelada: quem cancela é uma espera à parte,
		 * e a devolta continua valendo para quem esperar por ela depois.
		 */
		TaskCompletionSource<Uri> cancelado = new(TaskCreationOptions.RunContinuationsAsynchronously);

		using CancellationTokenRegistration registro = cancelamento.Register(
			static estado => ((TaskCompletionSource<Uri>)estado!).TrySetCanceled(),
			cancelado);

		// Awaiting the winner rethrows its outcome, so cancellation surfaces as
		// TaskCanceledException.
		Task<Uri> chegou = await Task.WhenAny(espera.Task, cancelado.Task).ConfigureAwait(false);
		return await chegou.ConfigureAwait(false);
	}

	/// <summary>
	/// Falhar aqui encerra a aceitação calada, para a espera de cima levar a exceção.
	/// Quando a escuta foi parada de propósito, a espera não recebe a falha.
	/// </summary>
	async Task Aceitar(TcpListener escuta, TaskCompletionSource<Uri> espera, CancellationToken fim)
	{
		while (!fim.IsCancellationRequested)
		{
			TcpClient cliente;

			try
			{
				cliente = await escuta.AcceptTcpClientAsync(fim).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
			{
				if (!fim.IsCancellationRequested)
				{
					espera.TrySetException(new FalhaDeConta.SemRetorno());
				}

				break;
			}

			_ = Atender(cliente);
		}
	}

	async Task Atender(TcpClient cliente)
	{
		try
		{
			using (cliente)
			{
				NetworkStream fluxo = cliente.GetStream();

				String? linha = await LerPedido(fluxo).ConfigureAwait(false);

				// Null covers a timeout, a read error or a missing line ending; the connection
				// closes without a response.
				if (linha == null)
				{
					return;
				}

				(String situacao, String corpo) = Resposta(linha);

				await Responder(fluxo, situacao, corpo).ConfigureAwait(false);
				await Encerrar(cliente, fluxo).ConfigureAwait(false);
			}
		}
		catch (Exception)
		{
			/* Um cliente ruim não derruba a espera. */
		}
	}

	(String situacao, String corpo) Resposta(String linha)
	{
		// For example, 'GET /retorno?state=s&code=c HTTP/1.1' gives three parts; the target is
		// joined to the loopback origin so its path and query can be read.
		String[] partes = linha.Split(' ');

		Uri? endereco = partes.Length == 3
			&& partes[0] == "GET"
			&& partes[1].StartsWith('/')
			&& Uri.TryCreate("http://127.0.0.1" + partes[1], UriKind.Absolute, out Uri? caminho)
				? caminho
				: null;

		if (endereco is null || endereco.AbsolutePath != "/retorno")
		{
			return ("404 Not Found", String.Empty);
		}

		TaskCompletionSource<Uri>? espera;
		String expectado;

		lock (trava)
		{
			espera = chegada;
			expectado = estado;
		}

		/*
		 * Só vale a devolta com o estado desta escuta: um pedido qualquer não pode
		 * fechar a espera antes da devolta verdadeira.
		 */
		if (espera == null || expectado.Length == 0 || EstadoDe(endereco) != expectado)
		{
			// An empty expected state, or a state that is absent or different, gets 400 and leaves
			// the wait open.
			return ("400 Bad Request", String.Empty);
		}

		// Only the first match counts; a repeat with the same state still gets the page but cannot
		// change the result.
		espera.TrySetResult(endereco);

		// The wait completes either way; this only picks the page, which shows success when there
		// is a non-empty code and no non-empty error.
		Boolean correu = TemCodigo(endereco) && !TemErro(endereco);

		return ("200 OK", PaginaDeRetorno.Html(correu));
	}

	static String? EstadoDe(Uri endereco)
	{
		return Autorizacao.Consulta(endereco).TryGetValue("state", out String? estado) ? estado : null;
	}

	static Boolean TemCodigo(Uri endereco)
	{
		return Autorizacao.Consulta(endereco).TryGetValue("code", out String? codigo) && codigo.Length > 0;
	}

	static Boolean TemErro(Uri endereco)
	{
		return Autorizacao.Consulta(endereco).TryGetValue("error", out String? erro) && erro.Length > 0;
	}

	/// <summary>
	/// O que importa é a linha de pedido; os cabeçalhos, se vierem, são ignorados.
	/// O prazo corta uma conexão parada; o tamanho, um pedido grande demais.
	/// </summary>
	static async Task<String?> LerPedido(NetworkStream fluxo)
	{
		using CancellationTokenSource prazo = new(PrazoDoPedido);
		Byte[] dados = new Byte[TamanhoMaximo];
		Int32 lido = 0;

		while (lido < dados.Length)
		{
			Int32 recebido;

			try
			{
				// One token covers every read, so a slow client is cut once PrazoDoPedido runs out
				// in total.
				recebido = await fluxo.ReadAsync(dados.AsMemory(lido), prazo.Token).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
			{
				return null;
			}

			if (recebido == 0)
			{
				break;
			}

			lido += recebido;

			// Because reading stops at the blank line after the headers, no body is read.
			if (FimDosCabecalhos(dados, lido))
			{
				break;
			}
		}

		String texto = Encoding.UTF8.GetString(dados, 0, lido);
		Int32 fim = texto.IndexOf("\r\n", StringComparison.Ordinal);

		// Data that starts with a line ending, or has none, gives null.
		return fim > 0 ? texto[..fim] : null;
	}

	static Boolean FimDosCabecalhos(Byte[] dados, Int32 lido)
	{
		for (Int32 i = 3; i < lido; i++)
		{
			if (dados[i - 3] == '\r' && dados[i - 2] == '\n' && dados[i - 1] == '\r' && dados[i] == '\n')
			{
				return true;
			}
		}

		return false;
	}

	static async Task Responder(NetworkStream fluxo, String situacao, String corpo)
	{
		// Content-Length counts UTF-8 bytes, not characters, because non-ASCII characters take
		// more than one byte.
		String texto =
			"HTTP/1.1 " + situacao + "\r\n"
			+ "Content-Type: text/html; charset=utf-8\r\n"
			+ "Content-Length: " + Encoding.UTF8.GetByteCount(corpo).ToString(CultureInfo.InvariantCulture) + "\r\n"
			+ "Cache-Control: no-store\r\n"
			+ "Content-Security-Policy: " + PaginaDeRetorno.Politica + "\r\n"
			+ "Connection: close\r\n"
			+ "\r\n"
			+ corpo;

		Byte[] bytes = Encoding.UTF8.GetBytes(texto);

		await fluxo.WriteAsync(bytes).ConfigureAwait(false);
		await fluxo.FlushAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// FIN primeiro e espera pelo EOF do navegador, depois o Close.
	/// Fechar de imediato aborta o pedido em curso com reinicialização.
	/// </summary>
	static async Task Encerrar(TcpClient cliente, NetworkStream fluxo)
	{
		cliente.Client.Shutdown(SocketShutdown.Send);

		using CancellationTokenSource prazo = new(TimeSpan.FromSeconds(1));
		Byte[] eco = new Byte[1024];

		try
		{
			// Ends at the browser's end of stream or after one second; the using in Atender then
			// closes the socket.
			while (await fluxo.ReadAsync(eco.AsMemory(), prazo.Token).ConfigureAwait(false) > 0)
			{
				/* Descarta o que o navegador ainda mandar. */
			}
		}
		catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
		{
			/* Cliente que sumiu de vez: o pedido ou a resposta já se foram. */
		}
	}
}
