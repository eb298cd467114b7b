/*
 * Keeps one secret in the Windows Credential Manager under one of the names in NomesDoCofre, for
 * the Windows user: the session's renewal or the recordings' master key.
 */
using Meziantou.Framework.Win32;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>Uma senha do app no cofre do Windows.</summary>
internal sealed class CofreDoWindows(string nome) : IGuardaDaSessao
{
    public string Ler() => CredentialManager.ReadCredential(nome)?.Password!;

    public void Guardar(string renovacao) =>
        CredentialManager.WriteCredential(nome, Environment.UserName, renovacao, CredentialPersistence.LocalMachine);

    public void Apagar() => CredentialManager.TryDeleteCredential(nome);
}
