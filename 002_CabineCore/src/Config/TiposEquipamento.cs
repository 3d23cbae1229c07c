/*
 * Gives each equipment type's display name; anything other than Totem or EspelhoMagico shows as
 * "Cabine de fotos".
 */
namespace Cabine.Core.Config;

public enum TipoEquipamento { CabineDeFotos, EspelhoMagico, Totem }

public static class TiposEquipamento
{
    public static string Nome(TipoEquipamento tipo) => tipo switch
    {
        TipoEquipamento.Totem       => "Totem",
        TipoEquipamento.EspelhoMagico => "Espelho Mágico",
        _                           => "Cabine de fotos",
    };
}
