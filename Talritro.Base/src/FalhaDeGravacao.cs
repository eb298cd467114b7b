namespace Talritro.Base;

/// <summary>
/// Uma falha de gravação, já com a frase inteira que se mostra à pessoa.
/// </summary>
public sealed class FalhaDeGravacao(string mensagem) : Exception(mensagem);
