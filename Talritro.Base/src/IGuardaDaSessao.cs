/*
 * A contract to read, store and delete one saved session renewal string.
 */
namespace Talritro.Base;

public interface IGuardaDaSessao
{
    string Ler();
    void Guardar(string renovacao);
    void Apagar();
}
