/*
 * Checks how Imagens opens, rotates and shrinks photos. It also checks how JpegDpi reads and
 * writes the density mark in a JPEG header, including for a JPEG stripped of its APP0 segment and
 * for input that is not a JPEG.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class ImagensTests
{
    [Fact]
    public void AbreReduzidaEGiradaEGravaOJpegA300Dpi()
    {
        using var original = Cor.Metades(1200, 800, SKColors.Red, SKColors.Blue);
        // ParaJpeg stamps the result at 300 dpi.
        var jpeg = Imagens.ParaJpeg(original);
        Assert.Equal(300, JpegDpi.Ler(jpeg));

        // Lado menor 400: o codec abre a 1/2 (600 x 400); 90° põe a metade esquerda (vermelha) em cima.
        using var foto = Imagens.AbrirFoto(jpeg, ladoMinimo: 400, rotacaoGraus: 90);
        // 1200 x 800 asked with a minimum side of 400 opens at half size, 600 x 400, and the 90°
        // turn swaps it to 400 x 600.
        Assert.Equal((400, 600), (foto.Width, foto.Height));
        Cor.Perto(SKColors.Red, foto.GetPixel(200, 100), 12);
        Cor.Perto(SKColors.Blue, foto.GetPixel(200, 500), 12);

        using var antiHorario = Imagens.Girar(original, -90);
        // Turning by -90 gives an 800 x 1200 image with the red left half at the bottom.
        Assert.Equal(SKColors.Red, antiHorario.GetPixel(400, 1100));

        using var reduzida = Imagens.Reduzir(original, 300);
        // Reducing to 300 keeps the 3:2 ratio, so 1200 x 800 becomes 300 x 200.
        Assert.Equal((300, 200), (reduzida.Width, reduzida.Height));

        Assert.Throws<InvalidDataException>(() => Imagens.AbrirFoto([1, 2, 3, 4]));
        // Only right-angle turns are accepted; 45 throws.
        Assert.Throws<ArgumentException>(() => Imagens.Girar(original, 45));
    }

    [Fact]
    public void DpiEntraNumJpegSemJfifEOQueNaoEhJpegVoltaIgual()
    {
        // Tira o APP0 que o codificador grava, deixando SOI + o resto.
        var comJfif = Desenho.Jpeg(40, 30, SKColors.Green);
        // The APP0 length is the big-endian word in bytes 4 and 5 and counts itself; adding 2 for
        // the marker covers the whole segment, which starts after the 2-byte start marker.
        var tamanhoApp0 = 2 + (comJfif[4] << 8 | comJfif[5]);
        byte[] semJfif = [0xFF, 0xD8, .. comJfif[(2 + tamanhoApp0)..]];
        Assert.Equal(0, JpegDpi.Ler(semJfif));

        var comDpi = JpegDpi.Definir(semJfif, 300);
        Assert.Equal(300, JpegDpi.Ler(comDpi));
        using var lida = SKBitmap.Decode(comDpi);
        Assert.Equal((40, 30), (lida.Width, lida.Height));

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0, 0];
        // Input without the JPEG start marker comes back as the very same array.
        Assert.Same(png, JpegDpi.Definir(png, 300));
    }
}
