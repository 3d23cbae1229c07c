/*
 * Turns each FiltroFoto into a display label and a Skia colour-matrix filter, and Aplicar paints a
 * bitmap through that filter into a new RGBA bitmap. Each matrix row gives one output channel as
 * weights on R, G, B and A plus an offset, and every alpha row passes alpha through unchanged.
 * Nenhum gives no filter, so Aplicar then returns a plain copy.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Filtros de cor para foto <b>sem IA</b>. Cada filtro é um <see cref="SKColorFilter"/>
/// (CreateColorMatrix).
///
/// Matriz convenção: 5x4 (R,G,B,A rows; offsets).
/// </summary>
public static class FiltrosFoto
{
    /// <summary>Rótulo humano do filtro.</summary>
    public static string Nome(FiltroFoto filtro) => filtro switch
    {
        FiltroFoto.PretoBranco => "Preto e branco",
        FiltroFoto.Sepia       => "Sépia",
        FiltroFoto.Quente      => "Quente",
        FiltroFoto.Frio        => "Frio",
        FiltroFoto.Vivo        => "Cores vivas",
        FiltroFoto.Suave       => "Suave",
        _                      => "Sem filtro"
    };

    /// <summary>
    /// Cria a matriz de cor que representa o filtro. Cada caso retorna um <c>SKColorFilter</c>
    /// novo — quem aplica descarta com <c>using</c>.
    /// </summary>
    public static SKColorFilter? Criar(FiltroFoto filtro) => filtro switch
    {
        FiltroFoto.PretoBranco => Mat(
            0.30f, 0.59f, 0.11f, 0, 0,
            0.30f, 0.59f, 0.11f, 0, 0,
            0.30f, 0.59f, 0.11f, 0, 0,
            0,    0,    0,    1, 0),
        FiltroFoto.Sepia => Mat(
            0.393f, 0.769f, 0.189f, 0, 0,
            0.349f, 0.686f, 0.168f, 0, 0,
            0.272f, 0.534f, 0.131f, 0, 0,
            0,    0,    0,    1, 0),
        FiltroFoto.Quente => Mat(
            1.08f, 0, 0, 0, 0.03f,
            0,    1.00f, 0, 0, 0.01f,
            0,    0, 0.88f, 0, 0,
            0,    0,    0,    1, 0),
        FiltroFoto.Frio => Mat(
            0.90f, 0, 0, 0, 0,
            0,    1.00f, 0, 0, 0.01f,
            0,    0, 1.10f, 0, 0.03f,
            0,    0,    0,    1, 0),
        FiltroFoto.Vivo => Saturacao(1.35f),
        FiltroFoto.Suave => Mat(
            0.88f, 0.06f, 0.06f, 0, 0.05f,
            0.06f, 0.88f, 0.06f, 0, 0.05f,
            0.06f, 0.06f, 0.88f, 0, 0.05f,
            0,    0,    0,    1, 0),
        _ => null
    };

    /// <summary>
    /// inv is 1 − s, so the weights in each row add up to 1 and a grey pixel stays the same. At s =
    /// 1.35 the red row is about 1.276, −0.250, −0.025, which pushes colours away from their luma
    /// while greys stay put.
    /// </summary>
    private static SKColorFilter Saturacao(float s)
    {
        // Pivot pelos pesos Rec.709: satura afastando cada canal do luma, mantendo a luminância.
        float inv = 1f - s;
        return SKColorFilter.CreateColorMatrix(new float[]
        {
            inv * 0.2126f + s, inv * 0.7152f, inv * 0.0722f, 0, 0,
            inv * 0.2126f,      inv * 0.7152f + s, inv * 0.0722f, 0, 0,
            inv * 0.2126f,      inv * 0.7152f,      inv * 0.0722f + s, 0, 0,
            0,                    0,                     0,                1, 0
        });
    }

    /// <summary>
    /// The values are read in row order as four rows of five, 20 in all.
    /// </summary>
    private static SKColorFilter Mat(params float[] m) => SKColorFilter.CreateColorMatrix(m);

    /// <summary>
    /// Aplica o filtro sobre um bitmap, devolvendo uma CÓPIA pintada (não muta o original).
    /// </summary>
    public static SKBitmap Aplicar(SKBitmap origem, FiltroFoto filtro)
    {
        // Output is always RGBA8888 premultiplied at the source size, whatever the source colour
        // type, and the caller owns and disposes it.
        var saida = new SKBitmap(new SKImageInfo(origem.Width, origem.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(saida);
        // For Nenhum, f is null; using skips the dispose, and the paint draws with no colour
        // filter.
        using var f = Criar(filtro);
        using var paint = new SKPaint { ColorFilter = f };
        canvas.DrawBitmap(origem, 0, 0, paint);
        canvas.Flush();
        return saida;
    }
}
