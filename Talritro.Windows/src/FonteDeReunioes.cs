/*
 * Where the meeting watch learns which apps use the microphone: the processes holding a live
 * capture session on any active microphone, and the microphone consent store, where Windows keeps
 * each packaged app (by family name) and each other app (under NonPackaged, its path with '#' for
 * '\') with its last start and stop. MicrofoneEmUso turns both into the meeting apps' names.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Talritro.Base;

namespace Talritro.Windows;

/// <summary>Os apps de reunião que usam o microfone agora.</summary>
internal static class FonteDeReunioes
{
    const string Consentimento = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    internal static IReadOnlyList<string> Apps() => MicrofoneEmUso.AppsDeReuniao(SessoesAtivas(), Registro());

    /// <summary>O caminho de cada processo com uma sessão de captura ativa.</summary>
    static List<string> SessoesAtivas()
    {
        var caminhos = new List<string>();
        try
        {
            using var enumerador = new MMDeviceEnumerator();
            foreach (var dispositivo in enumerador.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (dispositivo)
                {
                    var sessoes = dispositivo.AudioSessionManager.Sessions;
                    for (var i = 0; i < sessoes.Count; i++)
                    {
                        using var sessao = sessoes[i];
                        if (sessao.State != AudioSessionState.AudioSessionStateActive || sessao.IsSystemSoundsSession)
                            continue;
                        try
                        {
                            using var processo = Process.GetProcessById((int)sessao.GetProcessID);
                            if (processo.MainModule?.FileName is { } caminho)
                                caminhos.Add(caminho);
                        }
                        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
                    }
                }
            }
        }
        catch (COMException) { }
        return caminhos;
    }

    /// <summary>O que o Windows anotou do uso do microfone, de apps empacotados e dos outros.</summary>
    static List<UsoDoMicrofone> Registro()
    {
        var usos = new List<UsoDoMicrofone>();
        using var raiz = Registry.CurrentUser.OpenSubKey(Consentimento);
        if (raiz is null)
            return usos;
        foreach (var nome in raiz.GetSubKeyNames())
        {
            using var chave = raiz.OpenSubKey(nome);
            if (chave is null)
                continue;
            if (nome == "NonPackaged")
            {
                foreach (var caminho in chave.GetSubKeyNames())
                {
                    using var app = chave.OpenSubKey(caminho);
                    if (app is not null)
                        usos.Add(Uso(caminho, app));
                }
            }
            else
                usos.Add(Uso(nome, chave));
        }
        return usos;
    }

    static UsoDoMicrofone Uso(string chave, RegistryKey app) =>
        new(chave, app.GetValue("LastUsedTimeStart") is long inicio ? inicio : 0, app.GetValue("LastUsedTimeStop") is long fim ? fim : 0);
}
