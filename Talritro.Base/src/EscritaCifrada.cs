/*
 * Appends one recording's audio to disk as a run of sealed blocks. The constructor writes the
 * vault header and opens the file for appending. Each `Acrescentar` seals the segment under
 * context "{id}:{indice}", writes it, forces it to disk, and only then advances the index. One
 * lock orders writes, closing and the failure flag across threads, and the first failure makes
 * every later call return false.
 */
namespace Talritro.Base;

/// <summary>
/// O arquivo de áudio cifrado, aberto para acréscimo — um bloco por vez, à medida que a gravação avança.
///
/// Cada bloco é selado com sua própria identidade, e o arquivo começa com o cabeçalho do cofre.
///
/// A falha de uma escrita não derruba a gravação: ela fica registrada (Escreveu) e a escrita pára,
/// para não virar uma cadeia de erros no meio de uma reunião.
/// </summary>
public sealed class EscritaCifrada : IDisposable
{
    private readonly FileStream arquivo;
    private readonly Guid id;
    private readonly Cofre cofre;
    /// <summary>
    /// Number of the next block, starting at 0; `Guarda.Abrir` rebuilds the same sequence to open
    /// the blocks, so blocks must be neither skipped nor reordered.
    /// </summary>
    private int indice;
    private bool falhou;
    private readonly object trava = new();

    public EscritaCifrada(string caminho, Guid id, Cofre cofre)
    {
        // `WriteAllBytes` truncates any earlier file with this path before the header is written,
        // which is why a reused id starts empty.
        File.WriteAllBytes(caminho, cofre.Cabecalho);
        // `FileShare.Read` lets other readers open the file while blocks are still being appended.
        this.arquivo = new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.Read);
        this.id = id;
        this.cofre = cofre;
    }

    /// <summary>Se nenhuma escrita falhou.</summary>
    public bool Escreveu
    {
        get { lock (this.trava) return !this.falhou; }
    }

    /// <summary>Sela um segmento na ordem em que ele foi gravado e o descarrega no disco.</summary>
    public bool Acrescentar(byte[] segmento)
    {
        lock (this.trava)
        {
            if (this.falhou)
            {
                return false;
            }

            try
            {
                byte[] bloco = this.cofre.SelarBloco(segmento, Guarda.ContextoDoBloco(this.id, this.indice));
                this.arquivo.Write(bloco);
                // Flushing to disk after every block keeps each completed block on disk if the
                // process dies.
                this.arquivo.Flush(flushToDisk: true);
                // The index advances only after a successful write, so block numbers on disk stay
                // consecutive.
                this.indice++;
                return true;
            }
            catch (Exception)
            {
                // Any exception latches the failure; after `Fechar`, a write hits the disposed
                // stream and ends up here too.
                this.falhou = true;
                return false;
            }
        }
    }

    public void Fechar()
    {
        lock (this.trava)
        {
            // Taking the lock means the stream is never disposed in the middle of a write.
            this.arquivo.Dispose();
        }
    }

    public void Dispose() => this.Fechar();
}
