/*
 * A contract for true-or-false preferences, looked up and written by a string name.
 */
namespace Talritro.Base;

/// <summary>Preferências do app, por nome.</summary>
public interface IPreferenciasDoApp
{
    //Null quando a pessoa ainda não escolheu.
    bool? Ler(string nome);
    void Gravar(string nome, bool valor);
}
