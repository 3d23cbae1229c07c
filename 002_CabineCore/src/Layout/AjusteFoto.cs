/*
 * Declares the colour filters offered for a photo and one photo's framing adjustment: a zoom where
 * 1 fills the area, and X/Y offsets given as fractions of the area.
 */
namespace Cabine.Core.Layout;

/// <summary>
/// Filtros de cor oferecidos na tela de arte, sem IA (preto e branco, sépia, etc.).
/// </summary>
public enum FiltroFoto
{
    Nenhum,
    PretoBranco,
    Sepia,
    /// <summary>Aquece: +vermelho, −azul.</summary>
    Quente,
    /// <summary>Esfria: +azul, −vermelho.</summary>
    Frio,
    /// <summary>Saturação +35% com pivot pelos pesos Rec.709.</summary>
    Vivo,
    /// <summary>Desbota levemente as cores e clareia os pretos.</summary>
    Suave
}

/// <summary>
/// Ajuste de enquadramento de UMA foto: zoom + deslocamento. <see cref="Padrao"/> = preenche
/// a área exatamente, sem zoom nem deslocamento.
/// </summary>
public sealed class AjusteFoto
{
    public double Zoom { get; set; } = 1.0;                 // 1 = preenche
    public double DeslocamentoX { get; set; }               // fração da área, -1..1
    public double DeslocamentoY { get; set; }
    /// <summary>
    /// Each value counts as default within 0.001, so float noise such as Zoom 1.0004 still means no
    /// adjustment.
    /// </summary>
    public bool Padrao => Math.Abs(Zoom - 1) < 0.001 && Math.Abs(DeslocamentoX) < 0.001 && Math.Abs(DeslocamentoY) < 0.001;
}
