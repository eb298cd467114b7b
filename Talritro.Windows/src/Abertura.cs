/*
 * Opens the app with Windows through the current user's Run key. The value starts the app with
 * --bandeja, so that it stays in the tray.
 */
using Microsoft.Win32;

namespace Talritro.Windows;

/// <summary>Abrir com o Windows: o valor do app em HKCU\...\Run.</summary>
internal sealed class Abertura
{
    const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Nome = "Talritro Gantt";

    /// <summary>O argumento de quem foi aberto pelo Windows ao entrar.</summary>
    internal const string NaBandeja = "--bandeja";

    internal bool Ligada
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(Chave);
            return run?.GetValue(Nome) is string;
        }
    }

    internal void Ligar()
    {
        using var run = Registry.CurrentUser.CreateSubKey(Chave);
        run.SetValue(Nome, "\"" + Environment.ProcessPath + "\" " + NaBandeja);
    }

    internal void Desligar()
    {
        using var run = Registry.CurrentUser.OpenSubKey(Chave, writable: true);
        run?.DeleteValue(Nome, throwOnMissingValue: false);
    }
}
