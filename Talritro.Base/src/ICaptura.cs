namespace Talritro.Base;

using System;

/// <summary>Captura do áudio.</summary>
public interface ICaptura
{
    //Taxa da mistura. Zero se não prepara.
    int Taxa { get; }
    //Como falhou.
    string Falha { get; }
    //Aviso sobre a captura.
    string Aviso { get; }
    //Se o microfone está disponível.
    bool MicrofoneDisponivel { get; }
    //Monta o áudio. Devolve a taxa da mistura. Zero se não foi possível.
    int Preparar();
    //Começa a captura. Os pedaços vão pelo retorno.
    void Iniciar(Action<byte[]> aoQuadro);
    //Para a captura.
    void Parar();
}
