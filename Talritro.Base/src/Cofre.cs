/*
 * Encrypts and opens recording files with AES-GCM under one 32-byte key. A file is a 12-byte
 * header, made of the version marker and an 8-byte key id, followed by blocks. Each block is a
 * 4-byte big-endian length, then the nonce, the ciphertext and a 16-byte tag. Selar writes the
 * header and one block, and SelarBloco builds a block without a header. Abrir and AbrirBlocos
 * check the header, then decrypt the blocks in order, each with the associated data the caller
 * gives, and refuse a file cut short or with a damaged length.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talritro.Base;

/// <summary>
/// A cifra das gravações em AES-GCM: um cabeçalho com a versão do formato e o
/// identificador da chave, seguido de blocos, cada um com o seu comprimento à frente.
/// </summary>
public sealed class Cofre
{
    private readonly byte[] chave;

    public static ReadOnlySpan<byte> Versao => "FGC2"u8;

    public Cofre(byte[] chave)
    {
        if (chave.Length != Chaveiro.Tamanho) throw new FalhaDeGravacao("A chave das gravações não confere.");

        // The key is copied, so later changes to the caller's array do not change it.
        this.chave = chave.AsSpan().ToArray();
        Identificador = SHA256.HashData(this.chave).AsSpan(0, 8).ToArray();
    }

    /// <summary>Os primeiros oito bytes do SHA-256 da chave: distinguem os cofres sem revelar a chave.</summary>
    public byte[] Identificador { get; }

    /// <summary>
    /// O cabeçalho de cada gravação: a versão do formato e o identificador deste cofre.
    /// </summary>
    public byte[] Cabecalho
    {
        get
        {
            var cabecalho = new byte[Versao.Length + Identificador.Length];
            Versao.CopyTo(cabecalho);
            Identificador.CopyTo(cabecalho, Versao.Length);
            return cabecalho;
        }
    }

    /// <summary>A chave da pessoa, derivada da mestra.</summary>
    public static Cofre DaPessoa(byte[] mestra, string usuario) => new(HKDF.DeriveKey(
        HashAlgorithmName.SHA256, mestra, Chaveiro.Tamanho,
        Encoding.UTF8.GetBytes("talritro-gravacoes"),
        Encoding.UTF8.GetBytes(usuario)));

    /// <summary>O cabeçalho seguido de um bloco só.</summary>
    public byte[] Selar(byte[] dados, byte[] contexto)
    {
        // The caller's context plus a zero byte is the associated data; Abrir rebuilds the same
        // bytes, so opening needs the same context.
        var bloco = SelarBloco(dados, Juntar(contexto, [0]));
        return Juntar(Cabecalho, bloco);
    }

    /// <summary>
    /// Um bloco: o comprimento, o nonce, o texto cifrado e a etiqueta.
    /// </summary>
    public byte[] SelarBloco(byte[] dados, byte[] contexto)
    {
        // Each block draws its own random 12-byte nonce and stores it in front of the ciphertext.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var texto = new byte[dados.Length];
        var etiqueta = new byte[16];
        using var aes = new AesGcm(chave, 16);
        aes.Encrypt(nonce, dados, texto, etiqueta, contexto);

        // 100 data bytes give a 128-byte block and 132 bytes with the length; Selar adds the
        // 12-byte header for 144 in all.
        var bloco = new byte[12 + texto.Length + 16];
        nonce.CopyTo(bloco, 0);
        texto.CopyTo(bloco, 12);
        etiqueta.CopyTo(bloco, 12 + texto.Length);

        // O comprimento, à frente do bloco, para o leitor andar para o seguinte.
        var arquivo = new byte[4 + bloco.Length];
        BinaryPrimitives.WriteUInt32BigEndian(arquivo, (uint)bloco.Length);
        bloco.CopyTo(arquivo, 4);
        return arquivo;
    }

    /// <summary>O arquivo aberto, bloco por bloco.</summary>
    public byte[] Abrir(byte[] arquivo, byte[] contexto) =>
        AbrirBlocos(arquivo, _ => Juntar(contexto, [0]));

    public byte[] AbrirBlocos(byte[] arquivo, Func<int, byte[]> contexto)
    {
        ConferirCabecalho(arquivo);
        var corpo = Cabecalho.Length;
        var aberto = new List<byte>();
        var bloco = 0;

        while (corpo < arquivo.Length)
        {
            var tamanho = arquivo.Length - corpo < 4 ? 0 : (int)BinaryPrimitives.ReadUInt32BigEndian(arquivo.AsSpan(corpo));
            var inicio = corpo + 4;
            // Fewer than four bytes left, a length below 28 (nonce plus tag) or a length that runs
            // past the end mean the file was cut short or damaged, so nothing is returned.
            if (tamanho < 28 || arquivo.Length - inicio < tamanho)
                throw new FalhaDeGravacao("Esta gravação está incompleta ou danificada.");

            var selado = arquivo.AsSpan(inicio, tamanho).ToArray();
            var texto = new byte[tamanho - 28];
            using var aes = new AesGcm(chave, 16);
            try
            {
                // The nonce is the first 12 bytes, the tag the last 16, and the ciphertext lies
                // between them; contexto receives the zero-based block index.
                aes.Decrypt(selado.AsSpan(0, 12), selado.AsSpan(12, texto.Length), selado.AsSpan(tamanho - 16, 16),
                    texto, contexto(bloco));
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong key and a different context both fail the tag check and give this same
                // message.
                throw new FalhaDeGravacao("Esta gravação é de outra pessoa ou foi cifrada com outra chave.");
            }
            aberto.AddRange(texto);
            corpo = inicio + tamanho;
            bloco++;
        }

        return aberto.ToArray();
    }

    private void ConferirCabecalho(byte[] arquivo)
    {
        var cabecalho = Cabecalho;
        if (arquivo.Length < cabecalho.Length ||
            !arquivo.AsSpan(0, Versao.Length).SequenceEqual(Versao))
        {
            throw new FalhaDeGravacao("Esta gravação não está num formato que o app conhece.");
        }
        // A matching version with a different key id fails here, before any decryption.
        if (!arquivo.AsSpan(Versao.Length, Identificador.Length).SequenceEqual(Identificador))
        {
            throw new FalhaDeGravacao("Esta gravação é de outra pessoa ou foi cifrada com outra chave.");
        }
    }

    private static byte[] Juntar(byte[] esquerda, byte[] direita)
    {
        var junto = new byte[esquerda.Length + direita.Length];
        esquerda.CopyTo(junto, 0);
        direita.CopyTo(junto, esquerda.Length);
        return junto;
    }
}
