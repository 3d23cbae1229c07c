/*
 * Checks that the watermark hands back undecodable bytes as the same array, and that a marked
 * white JPEG keeps its 200 DPI and size while gaining darker pixels.
 */
using Cabine.Core.Layout;
using Cabine.Core.Licencas;
using SkiaSharp;

namespace Cabine.Tests.Licencas;

public class MarcaDaguaTests
{
    [Fact]
    public void MarcaAFotoMantendoODpiEDevolveLixoComoVeio()
    {
        byte[] lixo = [1, 2, 3, 4];
        Assert.Same(lixo, MarcaDagua.Aplicar(lixo));

        using var branca = new SKBitmap(600, 400);
        branca.Erase(SKColors.White);
        byte[] jpeg = Imagens.ParaJpeg(branca, 95, 200);

        byte[] marcada = MarcaDagua.Aplicar(jpeg);

        Assert.Equal(200, JpegDpi.Ler(marcada));
        using var lida = SKBitmap.Decode(marcada);
        Assert.Equal((600, 400), (lida.Width, lida.Height));
        // One pixel in the middle column with red below 200 shows that the mark was drawn on the
        // all-white image.
        Assert.Contains(Enumerable.Range(0, 400).Select(y => lida.GetPixel(300, y)), c => c.Red < 200);
    }
}
