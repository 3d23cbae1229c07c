/*
 * Checks sticker drawing with Emojis.AplicarEmJpeg over a two-copy strip sheet by counting dark
 * pixels in chosen squares, which shows where each sticker landed. It also checks the text helpers
 * that split an emoji list and map an emoji to a category.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class EmojisTests
{
    [Fact]
    public void AdesivosSaemEmCadaCopiaSemVazarParaAVizinha()
    {
        // A 600 x 1800 strip with one window; its sheet is two copies side by side, 1200 x 1800.
        var layout = CalculadorLayout.Calcular(600, 1800, [new(0, 0, 600, 600)], FormatoArte.Tirinha);
        // O segundo adesivo, grande e na borda direita, seria cortado pela área da cópia.
        Adesivo[] adesivos = [new() { Emoji = "❤" }, new() { Emoji = "❤", X = 1, Y = 0.8, Largura = 0.5 }];

        // Two JPEGs come back: the full colored sheet and a crop of a single copy.
        var (colorida, copia) = Emojis.AplicarEmJpeg(Desenho.Jpeg(1200, 1800, SKColors.White), layout, adesivos);

        using var folha = SKBitmap.Decode(colorida);
        Assert.Equal((1200, 1800), (folha.Width, folha.Height));
        Assert.True(Tinta(folha, new SKRectI(230, 830, 370, 970)) > 1000);
        Assert.True(Tinta(folha, new SKRectI(830, 830, 970, 970)) > 1000);
        Assert.True(Tinta(folha, new SKRectI(450, 1340, 600, 1540)) > 1000);
        // The big sticker on the right edge of the left copy must stop at X 600, so from X 604 on
        // there must be no ink and nothing spills into the neighbouring copy.
        Assert.Equal(0, Tinta(folha, new SKRectI(604, 1340, 750, 1540)));
        using var recorte = SKBitmap.Decode(copia);
        Assert.Equal((600, 1800), (recorte.Width, recorte.Height));
        // The single-copy crop keeps the 300 dpi mark in its JPEG header.
        Assert.Equal(300, JpegDpi.Ler(copia));
    }

    [Fact]
    public void SepararNaoQuebraEmojiECategoriaCaiEmOutros()
    {
        // Commas, spaces and semicolons all separate items, a trailing separator adds nothing, and
        // the variation selector stays attached to its heart.
        Assert.Equal(["😀", "😃", "❤\uFE0F"], Emojis.Separar("😀,😃 ❤\uFE0F;"));
        Assert.Empty(Emojis.Separar("  "));
        Assert.Equal("Bichos e flores", Emojis.CategoriaDe("🐶"));
        Assert.Equal("Outros", Emojis.CategoriaDe("x"));
    }

    /// <summary>Quantos pixels escuros há no trecho.</summary>
    private static int Tinta(SKBitmap folha, SKRectI trecho)
    {
        var n = 0;
        // A pixel counts as ink when its green channel is below 200, so white paper never counts.
        for (var y = trecho.Top; y < trecho.Bottom; y++)
            for (var x = trecho.Left; x < trecho.Right; x++)
                if (folha.GetPixel(x, y).Green < 200) n++;
        return n;
    }
}
