/*
 * One enum of strip-cut modes; an unset value is OpcaoDoDriver, member zero.
 */
namespace Cabine.Core.Impressao;

public enum ModoCorteTirinha
{
    OpcaoDoDriver,
    OpcaoDoDriverComBlocoDnp,
    PapelDoDriver,
    Manual,
}
