/*
 * A contract exposing three string settings for the account, each readable and writable.
 */
namespace Talritro.Base;

/// <summary>Quem é a pessoa e onde é o portal.</summary>
public interface IPreferenciasDaConta
{
    string Nome { get; set; }
    string Portal { get; set; }
    string Usuario { get; set; }
}
