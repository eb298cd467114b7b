/*
 * A contract for one stored string value, read back and overwritten through Guardar.
 */
namespace Talritro.Base;

/// <summary>Uma escolha guardada do projeto.</summary>
public interface IPreferenciaDoProjeto
{
    string Ler();
    void Guardar(string valor);
}
