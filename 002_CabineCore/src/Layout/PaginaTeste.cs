/*
 * Draws a printer calibration page at the full sheet size of a format. It has a black frame on the
 * sheet edge, red and blue frames inset 2 mm and 4 mm, a centre cross, and a dashed vertical
 * centre line when Formatos.UsaCorteDuasPolegadas holds. The text tells the operator to adjust
 * scale and position until the red frame prints complete.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

public static class PaginaTeste
{
    public static SKBitmap Gerar(FormatoArte formato)
    {
        var (larguraFolha, alturaFolha) = Formatos.Folha(formato);

        var imagem = new SKBitmap(new SKImageInfo(larguraFolha, alturaFolha, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(imagem);
        canvas.Clear(SKColors.White);

        // This is 300 / 25.4, the pixels per millimetre at 300 dpi, the same density used for the
        // default QR size.
        const float pixelsPorMm = 11.811024f;

        using var borda = new SKPaint { Color = SKColors.Black, StrokeWidth = 4, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var duasMm = new SKPaint { Color = SKColors.Red, StrokeWidth = 3, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var quatroMm = new SKPaint { Color = SKColors.Blue, StrokeWidth = 3, Style = SKPaintStyle.Stroke, IsAntialias = true };
        using var texto = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var titulo = new SKFont(SKTypeface.Default, 44, 1, 0);
        using var info = new SKFont(SKTypeface.Default, 30, 1, 0);

        // A 4 px stroke centred on a rectangle starting at 2 px covers 0 to 4, so the black line
        // sits on the very edge and is the first thing a printer margin cuts off.
        canvas.DrawRect(2, 2, larguraFolha - 4, alturaFolha - 4, borda);
        // Insetting each side by 2 mm removes 4 mm from each dimension; on a 600 px wide sheet the
        // red frame starts near 23.6 px and is about 552.8 px wide.
        canvas.DrawRect(2 * pixelsPorMm, 2 * pixelsPorMm, larguraFolha - 4 * pixelsPorMm, alturaFolha - 4 * pixelsPorMm, duasMm);
        canvas.DrawRect(4 * pixelsPorMm, 4 * pixelsPorMm, larguraFolha - 8 * pixelsPorMm, alturaFolha - 8 * pixelsPorMm, quatroMm);
        canvas.DrawLine(larguraFolha / 2f, alturaFolha / 2f - 60, larguraFolha / 2f, alturaFolha / 2f + 60, borda);
        canvas.DrawLine(larguraFolha / 2f - 60, alturaFolha / 2f, larguraFolha / 2f + 60, alturaFolha / 2f, borda);
        if (Formatos.UsaCorteDuasPolegadas(formato))
        {
            using var cortePadrao = new SKPaint
            {
                Color = SKColors.Gray,
                StrokeWidth = 2,
                PathEffect = SKPathEffect.CreateDash([20f, 14f], 0),
            };
            // Dashes of 20 px drawn and 14 px skipped run the full height at the horizontal
            // centre.
            canvas.DrawLine(larguraFolha / 2f, 0, larguraFolha / 2f, alturaFolha, cortePadrao);
        }
        canvas.DrawText($"Página de teste: {Formatos.Nome(formato)}", larguraFolha / 2f, alturaFolha / 2f - 120, SKTextAlign.Center, titulo, texto);
        canvas.DrawText("Preto: borda da folha. Vermelho: 2 mm. Azul: 4 mm.", larguraFolha / 2f, alturaFolha / 2f + 140, SKTextAlign.Center, info, texto);
        canvas.DrawText("Ajuste escala e posição até a linha vermelha aparecer inteira.", larguraFolha / 2f, alturaFolha / 2f + 190, SKTextAlign.Center, info, texto);

        canvas.Flush();
        return imagem;
    }
}
