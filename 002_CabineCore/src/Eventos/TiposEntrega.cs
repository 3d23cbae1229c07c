/*
 * Maps each delivery type to its label, hint, icon glyph and stable code. The combined
 * digital-and-printed mode is the fallback arm of every mapping, so any value not matched
 * explicitly behaves like it.
 */
namespace Cabine.Core.Eventos;

/// <summary>Nome, dica, ícone e código de cada tipo de entrega.</summary>
public static class TiposEntrega
{
    /// <summary>
    /// Any value other than the two single modes, including unlisted enum values, gets the combined
    /// label.
    /// </summary>
    public static string Nome(TipoEntrega tipo) => tipo switch { TipoEntrega.SoDigital => "Só digital", TipoEntrega.SoImpressa => "Só impressa", _ => "Digital e impressa" };

    public static string Dica(TipoEntrega tipo) => tipo switch
    {
        TipoEntrega.SoDigital => "O convidado leva a foto no celular (QR code ou e-mail). Sem impressora: o botão Imprimir e o aviso de papel somem.",
        TipoEntrega.SoImpressa => "O convidado leva só a foto impressa. O QR code e o e-mail somem da tela final.",
        _ => "Imprime e também entrega no celular (QR code e e-mail). É o jeito de sempre.",
    };

    /// <summary>
    /// The icons are glyph characters written as escape codes, one per mode, with the same
    /// fallback.
    /// </summary>
    public static string Icone(TipoEntrega tipo) => tipo switch { TipoEntrega.SoDigital => "\uE8EA", TipoEntrega.SoImpressa => "\uE749", _ => "\uE72D" };

    /// <summary>
    /// The codes are fixed lowercase strings kept apart from the display names, so changing a label
    /// leaves them unchanged.
    /// </summary>
    public static string Codigo(TipoEntrega tipo) => tipo switch { TipoEntrega.SoDigital => "digital", TipoEntrega.SoImpressa => "impressa", _ => "digital_impressa" };

    /// <summary>
    /// The order places the combined mode between the two single ones.
    /// </summary>
    public static IReadOnlyList<TipoEntrega> Todos { get; } = new[] { TipoEntrega.SoDigital, TipoEntrega.DigitalEImpressa, TipoEntrega.SoImpressa };
}
