/*
 * Checks an installer's Authenticode signature: WinVerifyTrust must trust the file, and the
 * signer's certificate must name AssinaturaEsperada.Assunto. Anything else, an error included,
 * is not valid.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>A assinatura do instalador: válida no Windows e no assunto esperado.</summary>
internal sealed class ConferenciaAuthenticode : IConferenciaDaAssinatura
{
    static readonly Guid VerificacaoGenerica = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public bool Valida(string caminho)
    {
        // The certificate subject is compared only for files that Windows already trusts.
        if (!Confiavel(caminho))
            return false;
        try
        {
#pragma warning disable SYSLIB0057
            // Reads the signer's certificate from the file; a file it cannot read, such as one
            // with no signature, throws CryptographicException and counts as invalid.
            using var certificado = new X509Certificate2(X509Certificate.CreateFromSignedFile(caminho));
#pragma warning restore SYSLIB0057
            // Exact, case-sensitive comparison of the subject's simple name.
            return certificado.GetNameInfo(X509NameType.SimpleName, forIssuer: false) == AssinaturaEsperada.Assunto;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    static bool Confiavel(string caminho)
    {
        // Tamanho carries the structure's size, which the native call requires.
        var arquivo = new InformacaoDoArquivo { Tamanho = Marshal.SizeOf<InformacaoDoArquivo>(), Caminho = caminho };
        var ponteiro = Marshal.AllocHGlobal(arquivo.Tamanho);
        try
        {
            // Copying the managed struct allocates the native path string; DestroyStructure in the
            // finally block frees it before the memory block is released.
            Marshal.StructureToPtr(arquivo, ponteiro, false);
            var dados = new DadosDaConfianca
            {
                Tamanho = Marshal.SizeOf<DadosDaConfianca>(),
                Interface = 2,          // WTD_UI_NONE
                Revogacao = 1,          // WTD_REVOKE_WHOLECHAIN
                Escolha = 1,            // WTD_CHOICE_FILE
                Arquivo = ponteiro,
                Acao = 1,               // WTD_STATEACTION_VERIFY
            };
            var guia = VerificacaoGenerica;
            // Only a zero result means trusted; any other value means not valid.
            var resultado = WinVerifyTrust(IntPtr.Zero, ref guia, ref dados);
            dados.Acao = 2;             // WTD_STATEACTION_CLOSE
            // The second call, with the close action, releases the state the verify call kept in
            // Estado; its result is ignored.
            WinVerifyTrust(IntPtr.Zero, ref guia, ref dados);
            return resultado == 0;
        }
        finally
        {
            Marshal.DestroyStructure<InformacaoDoArquivo>(ponteiro);
            Marshal.FreeHGlobal(ponteiro);
        }
    }

    /// <summary>
    /// Unicode marshalling turns Caminho into a pointer to a wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct InformacaoDoArquivo
    {
        public int Tamanho;
        public string Caminho;
        public IntPtr Handle;
        public IntPtr Assunto;
    }

    /// <summary>
    /// Field order and sizes follow the native structure, and Tamanho tells the call how much of it
    /// is present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct DadosDaConfianca
    {
        public int Tamanho;
        public IntPtr Politica;
        public IntPtr Sip;
        public int Interface;
        public int Revogacao;
        public int Escolha;
        public IntPtr Arquivo;
        public int Acao;
        public IntPtr Estado;
        public IntPtr Url;
        public int Provedor;
        public int Contexto;
        public IntPtr Configuracao;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr janela, ref Guid acao, ref DadosDaConfianca dados);
}
