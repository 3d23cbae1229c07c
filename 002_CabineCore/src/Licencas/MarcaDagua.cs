/*
 * Stamps a demo mark over a photo: a tilted, tiled mosaic of the text plus a dark band across the
 * middle with a title and a subtitle. Aplicar decodes the JPEG, draws onto the decoded bitmap
 * through Desenhar and re-encodes it with the source dpi. Desenhar needs only a canvas and a size,
 * so it works on any surface. Caber shrinks the band fonts until each line fits the width.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Core.Licencas;

/// <summary>
/// A marca d'água que identifica uma licença de demonstração. Ela vai <b>desenhada na foto</b>
/// antes do upload, e a marca mostra que a foto veio de uma sessão de demonstração.
/// Assinatura (versão paga) não marca nada.
/// </summary>
public static class MarcaDagua
{
    public const string Texto = "IxtaLia · demonstração";
    public const string FaixaTitulo = "VERSÃO DE DEMONSTRAÇÃO";
    public const string FaixaSub = "Assine em ixtalia.example para tirar esta marca";

    /// <summary>Devolve o JPEG com a marca. Se não conseguir ler o original, devolve como veio.</summary>
    public static byte[] Aplicar(byte[] jpeg, int qualidade = 92)
    {
        using var original = Imagens.Abrir(jpeg);
        // An unreadable JPEG comes back unchanged, so the caller still has bytes to upload, only
        // without the mark.
        if (original is null) return jpeg; // fail-soft: não quebra o upload

        // The canvas is scoped to the drawing, so it is released before the bitmap is encoded.
        using (var canvas = new SKCanvas(original))
            Desenhar(canvas, original.Width, original.Height);

        // Preserva o dpi ao regravar
        var dpi = JpegDpi.Ler(jpeg);
        // A dpi of zero or less is treated as unknown, and 300 is written instead.
        return Imagens.ParaJpeg(original, qualidade, dpi > 0 ? dpi : 300);
    }

    /// <summary>Desenha o mosaico + a faixa central. Separado pra poder testar sem arquivo.</summary>
    public static void Desenhar(SKCanvas canvas, int w, int h)
    {
        // All sizes come from the longer side, so the mark has the same density in portrait and
        // landscape; at 1800 × 1200 the mosaic font is 120 px and the outline is 1800/260 ≈ 6.9 px
        // wide.
        int lado = Math.Max(w, h);
        var tipo = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);

        // --- Mosaico: o texto inteiro repetido na foto, inclinado ---
        using (var fonteMosaico = new SKFont(tipo, lado / 15f))
        {
            using var tinta = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 158), // ~62%
                IsAntialias = true
            };
            using var contorno = new SKPaint
            {
                Color = new SKColor(0, 0, 0, 115),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = lado / 260f
            };

            float largura = fonteMosaico.MeasureText(Texto);
            canvas.Save();
            canvas.Translate(w / 2f, h / 2f);
            canvas.RotateDegrees(-30);

            // Passo generoso pra cobrir os cantos depois da rotação
            float passoY = fonteMosaico.Size * 2.4f;
            // Rows are laid out around the centre after rotation; with lado 1800 and a 120 px
            // font, passoY is 288 and linhas = ceil(2880 / 288) = 10, giving rows −10 to 10 that
            // reach well past the corners of the tilted image.
            int linhas = (int)Math.Ceiling(lado * 1.6 / passoY);
            for (int i = -linhas; i <= linhas; i++)
            {
                float y = i * passoY;
                // Defasa linhas alternadas pra não formar XADREZ alinhado
                float defasagem = Math.Abs(i) % 2 == 0 ? 0 : largura * 0.55f;
                // Each copy is followed by a gap of 15% of the text width, and x covers −1.2·lado
                // to 1.2·lado around the centre.
                for (float x = -lado * 1.2f - defasagem; x < lado * 1.2f; x += largura * 1.15f)
                {
                    // The dark stroke is drawn first and the translucent fill goes over it, so the
                    // outline shows only as an edge.
                    canvas.DrawText(Texto, x, y, SKTextAlign.Left, fonteMosaico, contorno);
                    canvas.DrawText(Texto, x, y, SKTextAlign.Left, fonteMosaico, tinta);
                }
            }
            canvas.Restore();
        }

        // --- Faixa central escura com o título e o subtítulo ---
        float alturaFaixa = Math.Max(h * 0.13f, lado * 0.09f);
        float topo = h / 2f - alturaFaixa / 2f;
        using (var fundo = new SKPaint { Color = new SKColor(10, 12, 30, 184) })
            canvas.DrawRect(SKRect.Create(0, topo, w, alturaFaixa), fundo);

        using var texto = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // Title and subtitle start at 42% and 20% of the band height and are capped to 90% of the
        // width; their baselines sit at 55% and 84% of the band.
        using var fonteTitulo = Caber(tipo, FaixaTitulo, alturaFaixa * 0.42f, w * 0.9f);
        using var fonteSub = Caber(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal),
                                   FaixaSub, alturaFaixa * 0.20f, w * 0.9f);
        canvas.DrawText(FaixaTitulo, w / 2f, topo + alturaFaixa * 0.55f, SKTextAlign.Center, fonteTitulo, texto);
        canvas.DrawText(FaixaSub, w / 2f, topo + alturaFaixa * 0.84f, SKTextAlign.Center, fonteSub, texto);
    }

    /// <summary>Reduz o corpo até o texto caber na largura máxima.</summary>
    private static SKFont Caber(SKTypeface tipo, string texto, float tamanho, float maxLargura)
    {
        var fonte = new SKFont(tipo, tamanho);
        // Each pass cuts the size by 6% and disposes the previous font; the loop also stops once
        // the size reaches 6 or less, so a very long text can still overflow. The caller owns the
        // returned font and disposes it.
        while (fonte.MeasureText(texto) > maxLargura && tamanho > 6)
        {
            tamanho *= 0.94f;
            fonte.Dispose();
            fonte = new SKFont(tipo, tamanho);
        }
        return fonte;
    }
}
