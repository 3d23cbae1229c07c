/*
 * Renders a strip project with a shape, photos, an image file, a QR and text. It checks that
 * elements are drawn in list order and that photo slots are cut transparent through whatever lies
 * under them. It also checks that slots running off the sheet are dropped from the returned list,
 * and that RenderizadorLayout.Cor parses ARGB hex colors and falls back to a default.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class RenderizadorLayoutTests
{
    [Fact]
    public void DesenhaOsElementosNaOrdemEFuraAsFotosDentroDaArte()
    {
        using var pasta = new PastaTemporaria();
        Desenho.Png(pasta["selo.png"], Desenho.Arte(10, 10, SKColors.Blue));
        // The background is fully transparent, so any opaque pixel comes from an element.
        var projeto = new ProjetoLayout { Formato = FormatoArte.Tirinha, CorFundo = "#00000000" };
        projeto.Elementos.AddRange(
        [
            new ElementoLayout { Tipo = TipoElemento.Forma, Cor = "#FF00FF00", X = 0, Y = 0, Largura = 600, Altura = 600 },
            new ElementoLayout { Tipo = TipoElemento.Foto, X = 50, Y = 50, Largura = 500, Altura = 400 },
            new ElementoLayout { Tipo = TipoElemento.Imagem, Arquivo = "selo.png", X = 0, Y = 1500, Largura = 100, Altura = 100 },
            new ElementoLayout { Tipo = TipoElemento.Foto, X = 50, Y = 1000, Largura = 500, Altura = 400 },
            new ElementoLayout { Tipo = TipoElemento.Foto, X = 400, Y = 1700, Largura = 500, Altura = 400 },
            new ElementoLayout { Tipo = TipoElemento.QrCode, X = 300, Y = 1500, Largura = 200, Altura = 200 },
            new ElementoLayout { Tipo = TipoElemento.Texto, Texto = "OLÁ\nAMIGOS", Cor = "#FFFF0000", TamanhoFonte = 80, X = 0, Y = 600, Largura = 600, Altura = 300 },
        ]);

        // Renderizar returns the art image and the list of photo slots; the file name selo.png is
        // looked up in the folder passed here.
        var (imagem, buracos) = RenderizadorLayout.Renderizar(projeto, pasta.Caminho);
        using (imagem)
        {
            Assert.Equal((600, 1800), (imagem.Width, imagem.Height));
            // A foto que sai da folha fica de fora da lista.
            Assert.Equal([new Retangulo(50, 50, 500, 400), new Retangulo(50, 1000, 500, 400)], buracos);
            // (300, 250) lies in the first photo slot, over the green shape, and alpha 0 shows the
            // slot was cut through it.
            Assert.Equal(0, imagem.GetPixel(300, 250).Alpha);
            Assert.Equal(SKColors.Lime, imagem.GetPixel(10, 10));
            // The 10 x 10 blue image is stretched to fill its 100 x 100 box.
            Assert.Equal(SKColors.Blue, imagem.GetPixel(50, 1550));
            // (400, 1600) lies inside the QR box, which is also left transparent.
            Assert.Equal(0, imagem.GetPixel(400, 1600).Alpha);
            // Collects every pixel of the 600 x 300 text box, row by row.
            var texto = Enumerable.Range(0, 600 * 300).Select(i => imagem.GetPixel(i % 600, 600 + i / 600)).ToList();
            Assert.Contains(SKColors.Red, texto);
            // Red glyphs with transparent gaps show the text is drawn with no box fill behind it.
            Assert.Contains(texto, c => c.Alpha == 0);
        }
    }

    [Fact]
    public void CorLeAARRGGBBECaiNoPadrao()
    {
        // Eight hex digits are read alpha first: alpha 80, then red 11, green 22, blue 33.
        Assert.Equal(new SKColor(0x11, 0x22, 0x33, 0x80), RenderizadorLayout.Cor("#80112233", SKColors.Black));
        // A color name or a null string falls back to the default that is passed in.
        Assert.Equal(SKColors.White, RenderizadorLayout.Cor("azul", SKColors.White));
        Assert.Equal(SKColors.White, RenderizadorLayout.Cor(null, SKColors.White));
    }
}
