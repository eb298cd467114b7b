/*
 * One entry of microphone use as Windows records it: the app's key and the last start and stop
 * times. A stop of zero means the app is still using the microphone.
 */
namespace Talritro.Base;

/// <summary>Um app e quando usou o microfone pela última vez.</summary>
public sealed record UsoDoMicrofone(string Chave, long UltimoInicio, long UltimoFim);
