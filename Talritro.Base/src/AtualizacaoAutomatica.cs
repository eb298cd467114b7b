/*
 * Reads the portal's record of the published installer, decides whether an update is none,
 * optional or required, downloads the installer with size, hash and signature checks, and controls
 * installation around recording. LeituraDaVersaoPublicada.Ler fetches the record and Interpretar
 * validates it into a VersaoPublicada. RegraDaAtualizacao.Decidir turns its versions into a
 * TipoDaAtualizacao. AtualizacaoDoWindows.Procurar chains these steps, calls Baixar, and keeps the
 * result in pronta, Instalador and Estado. Before launching, call ConferidoParaInstalar: it
 * verifies the stored file again and keeps it open under a read lock. EnderecoNoPortal keeps every
 * fetched address, including one reached by redirect, on the portal's HTTPS host and port.
 */
namespace Talritro.Base;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Uma versão já publicada, esperando o Talritro usar ou só avisar.</summary>
public sealed class VersaoPublicada(string versao, Uri endereco, string sha256, long tamanho, string? versaoMinima = null)
{
    public string Versao { get; } = versao;
    public string? VersaoMinima { get; } = versaoMinima;
    public Uri Endereco { get; } = endereco;
    public string Sha256 { get; } = sha256;
    /// <summary>
    /// Size in bytes. Interpretar only builds this with a value from 1 up to TamanhoMaximo, and
    /// Baixar and ConferidoParaInstalar compare it with the exact byte count.
    /// </summary>
    public long Tamanho { get; } = tamanho;
}

/// <summary>Só endereços HTTPS no mesmo host e porta do Portal, sem usuário embutido.</summary>
public static class EnderecoNoPortal
{
    public static bool Aceito(Uri? endereco, Uri portal) =>
        endereco is not null && endereco.IsAbsoluteUri && endereco.Scheme == Uri.UriSchemeHttps &&
        string.IsNullOrEmpty(endereco.UserInfo) &&
        string.Equals(endereco.Host, portal.Host, StringComparison.OrdinalIgnoreCase) &&
        endereco.Port == portal.Port;
}

/// <summary>Quando uma versão nova aparece, para ser instalada ou pedida.</summary>
public static class RegraDaAtualizacao
{
    /// <summary>
    /// Quem manda é o Portal: só uma versão publicada mais nova que a instalada
    /// conta. Sem versão publicada, nada muda. Com a instalada abaixo da mínima,
    /// a atualização é obrigatória.
    /// </summary>
    public static TipoDaAtualizacao Decidir(string instalada, string? publicada, string? minima)
    {
        // A missing published version, or one that Versao.MaisNova does not rank above the
        // installed one, gives Nenhuma before the minimum is looked at. So a minimum that the
        // portal raises without publishing anything newer never makes an update required.
        if (publicada is null || !Versao.MaisNova(publicada, instalada))
            return TipoDaAtualizacao.Nenhuma;
        return Versao.AbaixoDaMinima(instalada, minima)
            ? TipoDaAtualizacao.Obrigatoria
            : TipoDaAtualizacao.Opcional;
    }
}

/// <summary>Se o Talritro acha atualização sozinho: só no serviço oficial.</summary>
public static class AtualizacaoAutomatica
{
    /// <summary>
    /// Only the host and port of this URI matter. Existe compares against them, and the path is
    /// ignored.
    /// </summary>
    public static readonly Uri PortalDeProducao = new("https://portal.example");

    /// <summary>A checagem de versão só existe no serviço oficial — em desenvolvimento fica desligada.</summary>
    public static bool Existe(Uri portal) =>
        portal.IsAbsoluteUri && portal.Scheme == Uri.UriSchemeHttps &&
        string.Equals(portal.Host, PortalDeProducao.Host, StringComparison.OrdinalIgnoreCase) &&
        portal.Port == PortalDeProducao.Port;
}

/// <summary>O único caminho na Internet que o atualizador conhece — o link vem de dentro dele.</summary>
public static class LeituraDaVersaoPublicada
{
    /// <summary>
    /// The app and system in this query must match Autorizacao.Aplicativo and Plataforma.
    /// Interpretar rejects any record that echoes other values.
    /// </summary>
    public const string Rota = "api/atualizacao?app=talritro&sistema=windows";

    // Limite do instalador publicado pelo Portal.
    public const long TamanhoMaximo = 1024L * 1024 * 1024;

    /// <summary>
    /// The route has no leading slash, so it resolves relative to the portal's path. A portal
    /// ending in "/" keeps that path segment, and one without a trailing "/" has its last segment
    /// replaced.
    /// </summary>
    public static Uri Endereco(Uri portal) => new(portal, Rota);

    public static async Task<(ResultadoDaLeitura, VersaoPublicada?)> Ler(HttpClient rede, Uri portal, CancellationToken cancelamento)
    {
        try
        {
            using var resposta = await rede.GetAsync(Endereco(portal), cancelamento).ConfigureAwait(false);
            // RequestMessage.RequestUri is the address of the final request, so a redirect that
            // leaves the portal's host or port turns into a failure here.
            if (!EnderecoNoPortal.Aceito(resposta.RequestMessage?.RequestUri, portal))
                return (ResultadoDaLeitura.Falhou, null);
            // Only 200 counts. Any other status, including other 2xx codes, reads as a failure and
            // never as "no version".
            if (resposta.StatusCode != System.Net.HttpStatusCode.OK)
                return (ResultadoDaLeitura.Falhou, null);
            var corpo = await resposta.Content.ReadAsStringAsync(cancelamento).ConfigureAwait(false);
            return Interpretar(corpo, portal);
        }
        catch (HttpRequestException)
        {
            return (ResultadoDaLeitura.Falhou, null);
        }
        catch (TaskCanceledException)
        {
            return (ResultadoDaLeitura.Falhou, null);
        }
    }

    // Versão null no registro = nenhuma publicada ainda: o atualizador fica
    // quieto até aparecer a primeira. Qualquer outro campo presente tem de valer.
    public static (ResultadoDaLeitura, VersaoPublicada?) Interpretar(string corpo, Uri portal)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            var raiz = doc.RootElement;
            // Checks run in order: an object root, app and system equal to the expected constants,
            // "ativo" present as a JSON boolean, and "versao" present. Missing any one of these is
            // a failure and never "no version".
            if (raiz.ValueKind != JsonValueKind.Object || !Texto(raiz, "app", Autorizacao.Aplicativo)
                || !Texto(raiz, "sistema", Autorizacao.Plataforma)
                || !raiz.TryGetProperty("ativo", out var ativo)
                || ativo.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || !raiz.TryGetProperty("versao", out var versao))
                return (ResultadoDaLeitura.Falhou, null);
            // "ativo" separa "nenhuma publicada" de um registro errado do Portal:
            // sem isso, um campo que some vira "sem versão" e apaga os dois alertas na tela.
            if (ativo.ValueKind == JsonValueKind.False || versao.ValueKind == JsonValueKind.Null)
                return (ResultadoDaLeitura.SemVersao, null);
            // Only a published record reaches this point. It must have string versao, url and
            // sha256 and a number tamanho that fits in a long. A fractional value such as 10.5
            // fails TryGetInt64.
            if (versao.ValueKind != JsonValueKind.String
                || !raiz.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String
                || !raiz.TryGetProperty("sha256", out var sha) || sha.ValueKind != JsonValueKind.String
                || !raiz.TryGetProperty("tamanho", out var tam) || tam.ValueKind != JsonValueKind.Number
                || !tam.TryGetInt64(out var tamanho))
                return (ResultadoDaLeitura.Falhou, null);
            // A versão mínima faz parte do combinado: se vier, tem de valer como versão.
            string? minima = null;
            // If "versaoMinima" is absent or JSON null, there is no minimum. If it is present with
            // another type, null is passed on to Versao.Valida.
            if (raiz.TryGetProperty("versaoMinima", out var min) && min.ValueKind != JsonValueKind.Null)
            {
                minima = min.ValueKind == JsonValueKind.String ? min.GetString() : null;
                if (!Versao.Valida(minima)) return (ResultadoDaLeitura.Falhou, null);
            }
            var v = versao.GetString() ?? string.Empty;
            var s = sha.GetString() ?? string.Empty;
            // The download URL must pass the same host and port rule as the portal, and its path
            // must end in ".msi" with any letter case. The hash and the size range are checked
            // here too. Any one failure rejects the whole record.
            if (!Versao.Valida(v) || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var endereco)
                || !EnderecoNoPortal.Aceito(endereco, portal)
                || !endereco.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                || !Sha256Valido(s) || tamanho <= 0 || tamanho > TamanhoMaximo)
                return (ResultadoDaLeitura.Falhou, null);
            return (ResultadoDaLeitura.Publicada, new VersaoPublicada(v, endereco, s, tamanho, minima));
        }
        catch (JsonException)
        {
            return (ResultadoDaLeitura.Falhou, null);
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive equality. "Talritro" would not match "talritro".
    /// </summary>
    private static bool Texto(JsonElement raiz, string campo, string esperado) =>
        raiz.TryGetProperty(campo, out var valor) && valor.ValueKind == JsonValueKind.String && valor.GetString() == esperado;

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits. Uppercase is rejected, which lets Baixar compare
    /// its lowercased digest with plain ==.
    /// </summary>
    private static bool Sha256Valido(string texto)
    {
        if (texto.Length != 64) return false;
        foreach (var c in texto)
            if (c is not (>= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        return true;
    }
}

/// <summary>Instalador já conferido (SHA-256 e assinatura) e devolvido travado para abrir.</summary>
public sealed class InstaladorConferido : IDisposable
{
    /// <summary>
    /// msiexec abre o .msi pelo nome: conferir o caminho nao trava nada, e uma troca de arquivo entre a conferencia e esta abertura seria despachada do mesmo jeito.
    /// A trava de leitura mantem os bytes conferidos na mao ate o fim da decisao de abrir.
    /// </summary>
    private readonly FileStream trava;

    internal InstaladorConferido(string caminho, FileStream trava)
    {
        this.Caminho = caminho;
        this.trava = trava;
    }

    public string Caminho { get; }

    /// <summary>
    /// Reports whether the held stream can write. ConferidoParaInstalar opens it with
    /// FileAccess.Read, so the value it hands out is false.
    /// </summary>
    public bool PermiteEscrita => this.trava.CanWrite;

    /// <summary>
    /// Releases the lock. After this, the file at Caminho can be replaced or deleted again.
    /// </summary>
    public void Dispose() => this.trava.Dispose();
}

/// <summary>
/// Acompanha o Portal: acha publicação nova, baixa em segundo plano com conferência dupla
/// e avisa pela janela o momento de instalar.
/// </summary>
public sealed class AtualizacaoDoWindows
{
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(6);

    private readonly Uri portal;
    private readonly HttpClient rede;
    private readonly string instalada;
    private readonly string pasta;
    private readonly IConferenciaDaAssinatura assinatura;
    private readonly TimeSpan prazoDoDownload;
    /// <summary>
    /// The record behind Instalador. ConferidoParaInstalar needs it to check the stored file again,
    /// and Procurar needs it to spot the same publication.
    /// </summary>
    private VersaoPublicada? pronta;
    /// <summary>
    /// 1 while a Procurar is running. Interlocked.Exchange makes it a non-blocking guard.
    /// </summary>
    private int ocupada;

    public static readonly TimeSpan PrazoPadraoDoDownload = TimeSpan.FromMinutes(30);

    public AtualizacaoDoWindows(Uri portal, HttpClient rede, string instalada, string pasta, IConferenciaDaAssinatura assinatura, TimeSpan? prazoDoDownload = null)
    {
        this.portal = portal;
        this.rede = rede;
        this.instalada = instalada;
        this.pasta = pasta;
        this.assinatura = assinatura;
        this.prazoDoDownload = prazoDoDownload ?? PrazoPadraoDoDownload;
    }

    public EstadoDaAtualizacao Estado { get; private set; }

    /// <summary>Versão pronta para instalar — ligada só uma vez conferida.</summary>
    public string? VersaoPronta { get; private set; }

    /// <summary>Instalador já conferido, à espera do usuário — ligado com o estado Pronta.</summary>
    public string? Instalador { get; private set; }

    /// <summary>A versão instalada está abaixo da mínima: a atualização é obrigatória.</summary>
    public bool Obrigatoria { get; private set; }

    /// <summary>Avisado a cada mudança de estado ou do cadeado de mínima.</summary>
    public Action? AoMudar { get; set; }

    /// <summary>Atualização obrigatória com o instalador pronto: a gravação fica bloqueada.</summary>
    public bool BloqueiaGravacao => Obrigatoria && Estado == EstadoDaAtualizacao.Pronta && Instalador is not null;

    /// <summary>
    /// Atualização pedida pela tela. Descartar o instalador desfaz o pedido.
    /// </summary>
    public bool Pedida { get; private set; }

    /// <summary>Instala já: cadeado de mínima ou pedido, com o instalador pronto e sem gravação em curso.</summary>
    public bool InstalarJa(bool gravando) => (Obrigatoria || Pedida) && PodeInstalar(gravando);

    /// <summary>
    /// Ignored unless an installer is ready, so a request made before or during the download is
    /// dropped rather than queued.
    /// </summary>
    public void Pedir()
    {
        if (Estado == EstadoDaAtualizacao.Pronta && Instalador is not null)
            Pedida = true;
    }

    /// <summary>
    /// Instalação obrigatória ou pedida, com o instalador pronto, à espera de a gravação terminar.
    /// </summary>
    public bool EsperandoGravacao(bool gravando) =>
        gravando && (Obrigatoria || Pedida) && Estado == EstadoDaAtualizacao.Pronta && Instalador is not null;

    public bool PodeInstalar(bool gravando) =>
        Estado == EstadoDaAtualizacao.Pronta && Instalador is not null && !gravando;

    public async Task Procurar(CancellationToken cancelamento = default)
    {
        // A second call while one is running returns at once without waiting. Its caller sees the
        // state left by the first call.
        if (Interlocked.Exchange(ref this.ocupada, 1) == 1) return;
        try
        {
            // With an installer already ready, the state stays Pronta through the lookup. A failed
            // read then leaves the ready installer in place.
            var tinhaPronta = Estado == EstadoDaAtualizacao.Pronta;
            if (!tinhaPronta)
                Mudar(EstadoDaAtualizacao.Procurando);
            var (publicacao, publicada) = await LeituraDaVersaoPublicada.Ler(this.rede, this.portal, cancelamento).ConfigureAwait(false);
            if (publicacao == ResultadoDaLeitura.Falhou)
            {
                if (!tinhaPronta)
                    Mudar(EstadoDaAtualizacao.Falhou);
                return;
            }
            var tipo = RegraDaAtualizacao.Decidir(this.instalada, publicada?.Versao, publicada?.VersaoMinima);
            // O instalador pronto já é a publicação certa: não baixa de novo. O cadeado segue o tipo que o Portal atribuiu agora.
            if (tinhaPronta && tipo != TipoDaAtualizacao.Nenhuma && MesmaPublicacao(this.pronta, publicada))
            {
                var obrigatoria = tipo == TipoDaAtualizacao.Obrigatoria;
                if (this.Obrigatoria != obrigatoria) { this.Obrigatoria = obrigatoria; this.AoMudar?.Invoke(); }
                return;
            }
            // A different publication, or one no longer newer, deletes the old file and clears any
            // request before deciding again.
            if (tinhaPronta)
                this.Descartar();
            if (publicada is null || tipo == TipoDaAtualizacao.Nenhuma)
            {
                this.Obrigatoria = false;
                Mudar(EstadoDaAtualizacao.EmDia);
                return;
            }
            // Set before the download, so Obrigatoria already reflects the minimum while the state
            // is Baixando.
            this.Obrigatoria = tipo == TipoDaAtualizacao.Obrigatoria;
            Mudar(EstadoDaAtualizacao.Baixando);
            var caminho = await this.Baixar(publicada, cancelamento).ConfigureAwait(false);
            if (caminho is null)
            {
                Mudar(EstadoDaAtualizacao.Falhou);
                return;
            }
            // pronta, VersaoPronta and Instalador are set together before Pronta is announced, so
            // an AoMudar handler sees them all filled.
            this.pronta = publicada;
            this.VersaoPronta = publicada.Versao;
            this.Instalador = caminho;
            Mudar(EstadoDaAtualizacao.Pronta);
        }
        finally
        {
            Interlocked.Exchange(ref this.ocupada, 0);
        }
    }

    /// <summary>
    /// The hash comparison ignores case. Interpretar only accepts lowercase, so in practice this is
    /// an exact match.
    /// </summary>
    private static bool MesmaPublicacao(VersaoPublicada? pronta, VersaoPublicada? publicada) =>
        pronta is not null && publicada is not null && pronta.Versao == publicada.Versao
        && pronta.Tamanho == publicada.Tamanho && string.Equals(pronta.Sha256, publicada.Sha256, StringComparison.OrdinalIgnoreCase);

    private void Descartar()
    {
        // Deleting may fail silently, because Apagar swallows IO and access errors. The fields are
        // cleared anyway.
        Apagar(this.Instalador);
        this.pronta = null;
        this.Instalador = null;
        this.VersaoPronta = null;
        this.Obrigatoria = false;
        // Um pedido da versão que se vai não instala a outra.
        this.Pedida = false;
    }

    /// <summary>Instalador pronto conferido agora (tamanho, SHA-256 e assinatura de novo) e devolvido travado para o msiexec abrir.</summary>
    public InstaladorConferido? ConferidoParaInstalar()
    {
        var caminho = this.Instalador;
        var pronta = this.pronta;
        if (caminho is not null && pronta is not null)
        {
            FileStream? trava = null;
            try
            {
                // FileShare.Read lets other readers in but blocks writers and deletion while the
                // stream is open. SHA256.HashData reads from the stream's start, which is where a
                // freshly opened stream is.
                trava = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (trava.Length == pronta.Tamanho
                    && string.Equals(Convert.ToHexString(SHA256.HashData(trava)), pronta.Sha256, StringComparison.OrdinalIgnoreCase)
                    && this.assinatura.Valida(caminho))
                {
                    var ok = new InstaladorConferido(caminho, trava);
                    // Ownership moves to the returned object. Setting the variable to null stops
                    // the finally block from closing the lock that is handed out.
                    trava = null;
                    return ok;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            finally
            {
                trava?.Dispose();
            }
        }
        // Any mismatch, missing file or IO error removes the installer and moves the state to
        // Falhou. A later Procurar has to download it again.
        this.Descartar();
        Mudar(EstadoDaAtualizacao.Falhou);
        return null;
    }

    /// <summary>
    /// Baixa para a pasta, conta os bytes e confere o SHA-256 e a assinatura
    /// antes de instalar — o que não confere é apagado.
    /// </summary>
    private async Task<string?> Baixar(VersaoPublicada publicada, CancellationToken cancelamento)
    {
        // The file name is built from the published version, so each version gets its own file. An
        // older failed copy with the same name is overwritten by FileMode.Create.
        var caminho = Path.Combine(this.pasta, "Talritro-Gantt-" + publicada.Versao + ".msi");
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        // The deadline covers the whole request and body read. When it fires, an
        // OperationCanceledException is caught below and the partial file is deleted.
        prazo.CancelAfter(this.prazoDoDownload);
        try
        {
            Directory.CreateDirectory(this.pasta);
            string fingerprint;
            // ResponseHeadersRead streams the body instead of buffering it, so an installer of up
            // to 1 GiB is not held in memory.
            using (var resposta = await this.rede.GetAsync(publicada.Endereco, HttpCompletionOption.ResponseHeadersRead, prazo.Token).ConfigureAwait(false))
            {
                // Um redirecionamento tem de terminar no Portal.
                if (resposta.StatusCode != System.Net.HttpStatusCode.OK
                    || !EnderecoNoPortal.Aceito(resposta.RequestMessage?.RequestUri, this.portal))
                    return null;
                using var resumo = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var recebidos = 0L;
                await using (var origem = await resposta.Content.ReadAsStreamAsync(prazo.Token).ConfigureAwait(false))
                await using (var destino = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bloco = new byte[81920];
                    int lidos;
                    while ((lidos = await origem.ReadAsync(bloco, prazo.Token).ConfigureAwait(false)) > 0)
                    {
                        recebidos += lidos;
                        // Stops as soon as the body goes past the declared size. For example, with
                        // Tamanho 1000, receiving 1200 bytes leaves recebidos at 1200. The check
                        // below fails and the file is deleted without any excess data being hashed
                        // or written.
                        if (recebidos > publicada.Tamanho)
                            break;
                        resumo.AppendData(bloco, 0, lidos);
                        await destino.WriteAsync(bloco.AsMemory(0, lidos), prazo.Token).ConfigureAwait(false);
                    }
                }
                // ToHexString gives uppercase digits. Lowercasing them with the invariant culture
                // matches the lowercase-only hash that Interpretar accepted.
                fingerprint = Convert.ToHexString(resumo.GetHashAndReset()).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                // The destination stream is already closed here, so the signature check reads a
                // complete file that no writer still holds.
                if (recebidos == publicada.Tamanho && fingerprint == publicada.Sha256 && this.assinatura.Valida(caminho))
                    return caminho;
            }
        }
        catch (HttpRequestException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // Reached on every failure: a bad status, a redirect off the portal, a size or hash
        // mismatch, a bad signature, or a caught exception.
        Apagar(caminho);
        return null;
    }

    private static void Apagar(string? caminho)
    {
        if (caminho is null) return;
        try { File.Delete(caminho); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every state change goes through here, so AoMudar fires even when the new state equals the
    /// old one.
    /// </summary>
    private void Mudar(EstadoDaAtualizacao estado)
    {
        this.Estado = estado;
        this.AoMudar?.Invoke();
    }
}

/// <summary>Textos da tela sobre a atualização.</summary>
public static class TextosDaAtualizacao
{
    public const string Instalar = "Instalar agora";
    public const string Reiniciar = "Reiniciar para atualizar";
    public const string EsperandoGravacao = "A atualização instala quando a gravação terminar. O Talritro Gantt fecha e abre de novo sozinho.";

    private const string FechaEInstala = "O Talritro Gantt fecha e instala a versão nova; depois, abra pelo menu Iniciar.";
    private const string EmSegundoPlano = "Baixada e conferida em segundo plano. ";

    /// <summary>Sem o atualizador e abaixo da mínima, o envio fica parado até instalar a versão nova.</summary>
    public static string? EnvioParado(string atual, string? minima, bool atualizadorLigado) =>
        atualizadorLigado || !Versao.AbaixoDaMinima(atual, minima)
            ? null
            : "O Portal pede a versão " + minima + " ou mais nova do Talritro Gantt. As gravações ficam guardadas neste computador e só são enviadas depois que você instalar a versão nova.";

    public static string Pronta(string versao) => "Versão " + versao + " pronta";

    /// <summary>
    /// Four texts: required during a recording, required while idle, optional during a recording,
    /// and optional while idle. Only the optional ones start with the "downloaded in the
    /// background" phrase.
    /// </summary>
    public static string Explicacao(bool gravando, bool obrigatoria)
    {
        if (obrigatoria)
            return gravando
                ? "A atualização instala quando a gravação terminar. " + FechaEInstala
                : FechaEInstala;
        return gravando
            ? EmSegundoPlano + "Dá para instalar quando a gravação terminar."
            : EmSegundoPlano + FechaEInstala;
    }
}
