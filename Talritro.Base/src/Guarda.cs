/*
 * Keeps each recording as two files in one folder: a `.dados` file with the metadata, sealed as
 * one piece, and a `.audio` file made of the vault header followed by blocks that `EscritaCifrada`
 * seals one at a time. Every seal and open passes a context built from the recording's id (plus
 * the block number for audio), so the same `Cofre` must be used with the same id on both sides.
 * `Listar` shows only finished recordings. `Recuperar` finishes or deletes the ones a crash left
 * open, and it must skip the recording still being written.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Talritro.Base;

/// <summary>
/// Onde as gravações cifradas ficam.
///
/// Cada gravação vira dois arquivos: {id}.audio e {id}.dados. O áudio é escrito BLOCO A BLOCO
/// conforme grava, cada bloco selado com sua própria identidade. Por isso um encerramento abrupto
/// deixa no disco tudo o que já foi escrito.
///
/// A identidade de um bloco é o id da gravação mais o número dele. Isso resolve dois problemas de uma
/// vez: nenhum bloco serve em outro lugar, e dois blocos iguais nunca reusam uma senha.
/// </summary>
public sealed class Guarda
{
    public Guarda(string pasta) => this.Pasta = pasta;

    public string Pasta { get; }

    /// <summary>
    /// True as soon as any `.audio` file exists, even one with no `.dados` beside it or one the
    /// current vault cannot open.
    /// </summary>
    public bool TemCifradas => Directory.Exists(this.Pasta) && Directory.GetFiles(this.Pasta, "*.audio").Length > 0;

    public void Salvar(DadosDaGravacao dados, Cofre cofre)
    {
        Directory.CreateDirectory(this.Pasta);
        // The whole metadata file is rewritten on every save, so the last save wins and no older
        // version is kept.
        File.WriteAllBytes(this.Dados(dados.Id), cofre.Selar(JsonDaGravacao.Escrever(dados), ContextoDosDados(dados.Id)));
    }

    /// <summary>
    /// Errors from reading or opening propagate; `Listar` and `Recuperar` skip a recording when
    /// this throws `FalhaDeGravacao` or `IOException`.
    /// </summary>
    public DadosDaGravacao Ler(Guid id, Cofre cofre) => JsonDaGravacao.Ler(cofre.Abrir(File.ReadAllBytes(this.Dados(id)), ContextoDosDados(id)));

    /// <summary>
    /// Abre o arquivo de áudio para escrever os blocos à medida que chegam. Recria o arquivo do zero:
    /// uma gravação nova, ainda que use o mesmo id de uma anterior, não herda nada delas.
    /// </summary>
    public EscritaCifrada Escrita(Guid id, Cofre cofre)
    {
        Directory.CreateDirectory(this.Pasta);
        return new EscritaCifrada(this.Audio(id), id, cofre);
    }

    public byte[] Abrir(Guid id, Cofre cofre)
    {
        // The callback gives the context for each block index, which must be the same `id:index`
        // string `EscritaCifrada` used, counting from 0 in the order the blocks were appended.
        byte[] audio = cofre.AbrirBlocos(File.ReadAllBytes(this.Audio(id)), indice => ContextoDoBloco(id, indice));

        if (audio.Length == 0)
        {
            throw new FalhaDeGravacao("Esta gravação não tem áudio.");
        }

        return audio;
    }

    /// <summary>
    /// `File.Delete` does not throw for a missing file, so deleting a half-written pair still
    /// works; an `IOException` on one file does not stop the other from being tried.
    /// </summary>
    public void Apagar(Guid id)
    {
        ApagarArquivo(this.Audio(id));
        ApagarArquivo(this.Dados(id));
    }

    /// <summary>
    /// Lista as gravações acabadas, mais novas primeiro, com o tamanho REAL do áudio no disco.
    /// Sem o cofre não há o que listar (a senha ainda não foi lida), e a lista volta vazia.
    /// </summary>
    public IReadOnlyList<Gravacao> Listar(Cofre cofre)
    {
        if (cofre == null || !Directory.Exists(this.Pasta))
        {
            return Array.Empty<Gravacao>();
        }

        List<Gravacao> gravacoes = new();

        // Only ids that have a `.dados` file are seen, so an orphan `.audio` file is never listed.
        foreach (Guid id in this.Ids(".dados"))
        {
            try
            {
                DadosDaGravacao dados = this.Ler(id, cofre);

                // An unfinished recording (the one in progress, or a crashed one not yet
                // recovered) is hidden until `Fim` is set.
                if (dados.Fim == null || !File.Exists(this.Audio(id)))
                {
                    continue;
                }

                // The size is that of the encrypted file, vault header included, not the size of
                // the decrypted audio.
                gravacoes.Add(new Gravacao(dados, (int)new FileInfo(this.Audio(id)).Length));
            }
            catch (FalhaDeGravacao)
            {
            }
            catch (IOException)
            {
            }
        }

        // Swapping the arguments in the comparison sorts by `Inicio` in descending order.
        gravacoes.Sort((esquerda, direita) => direita.Dados.Inicio.CompareTo(esquerda.Dados.Inicio));
        return gravacoes;
    }

    /// <summary>
    /// Fecha as gravações que ficaram sem fim porque o app morreu no meio delas: o fim passa a ser o
    /// momento da última escrita no áudio. As que não têm áudio além do cabeçalho são apagadas.
    /// <paramref name="menos"/> é a gravação em andamento, que fica de fora.
    /// </summary>
    public void Recuperar(Cofre cofre, Guid? menos = null)
    {
        if (!Directory.Exists(this.Pasta))
        {
            return;
        }

        foreach (Guid id in this.Ids(".dados"))
        {
            // With `menos` null, no id is equal to it, so every recording is considered.
            if (id == menos)
            {
                continue;
            }

            DadosDaGravacao dados;

            try
            {
                dados = this.Ler(id, cofre);
            }
            catch (FalhaDeGravacao)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            if (dados.Fim != null)
            {
                continue;
            }

            string audio = this.Audio(id);

            // A file no longer than the header means no block was ever appended, so both files of
            // that recording are removed.
            if (!File.Exists(audio) || new FileInfo(audio).Length <= cofre.Cabecalho.Length)
            {
                this.Apagar(id);
                continue;
            }

            // A última escrita no arquivo marca o fim; ele nunca fica antes do início.
            DateTimeOffset fim = new DateTimeOffset(File.GetLastWriteTimeUtc(audio), TimeSpan.Zero);

            // Example: if the file was last written at 10:00 but `Inicio` says 10:05 (a clock
            // change), `Fim` becomes 10:05.
            if (fim < dados.Inicio)
            {
                fim = dados.Inicio;
            }

            dados.Fim = fim;

            // A failed save leaves `Fim` null on disk, so the next call to `Recuperar` tries the
            // same recording again.
            try
            {
                this.Salvar(dados, cofre);
            }
            catch (IOException)
            {
            }
            catch (FalhaDeGravacao)
            {
            }
        }
    }

    /// <summary>
    /// Contexto dos dados, distinto do de cada bloco do áudio (id + número): os dados de uma gravação
    /// não podem ser lidos no lugar do áudio, nem o bloco de uma no de outra.
    /// </summary>
    public static byte[] ContextoDosDados(Guid id) => System.Text.Encoding.UTF8.GetBytes(id.ToString("D") + ":dados");

    /// <summary>
    /// Example: block 0 of a recording gets "{id}:0" and block 1 gets "{id}:1". No integer index
    /// can produce the ":dados" suffix, so metadata and audio contexts never coincide.
    /// </summary>
    public static byte[] ContextoDoBloco(Guid id, int indice)
        => System.Text.Encoding.UTF8.GetBytes(id.ToString("D", CultureInfo.InvariantCulture) + ":" + indice.ToString(CultureInfo.InvariantCulture));

    private string Audio(Guid id) => Path.Combine(this.Pasta, id.ToString("D") + ".audio");

    private string Dados(Guid id) => Path.Combine(this.Pasta, id.ToString("D") + ".dados");

    /// <summary>
    /// Each file name must end with the suffix, compared ordinally, and the part before it must
    /// parse as a `Guid`; any other file in the folder is ignored.
    /// </summary>
    private List<Guid> Ids(string sufixo)
    {
        List<Guid> ids = new();

        if (!Directory.Exists(this.Pasta))
        {
            return ids;
        }

        foreach (string caminho in Directory.GetFiles(this.Pasta))
        {
            string nome = Path.GetFileName(caminho);

            // Example: for "x.dados", `nome[..^6]` strips the six characters of ".dados" and
            // leaves "x" to be parsed.
            if (nome.EndsWith(sufixo, StringComparison.Ordinal) && Guid.TryParse(nome[..^sufixo.Length], out Guid id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    private static void ApagarArquivo(string caminho)
    {
        try
        {
            File.Delete(caminho);
        }
        catch (IOException)
        {
        }
    }
}
