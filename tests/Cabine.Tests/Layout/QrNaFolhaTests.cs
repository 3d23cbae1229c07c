/*
 * Checks the QR codes printed on the sheet. Montador.Montar draws a QR with the photo link and a
 * QR with the event gallery link in every copy. A QR whose link is missing is left out, so the art
 * shows in its place. The editor helpers give the module matrix, a size warning and a low-contrast
 * flag. Each code is read back with ZXing from the green channel of a region.
 */
using Cabine.Core.Layout;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Cabine.Tests.Layout;

public class QrNaFolhaTests
{
    [Fact]
    public void QrDeCadaCopiaLeOLinkDoSeuDestino()
    {
        using var arte = Desenho.Arte(600, 1800, SKColors.Navy, new SKRectI(50, 100, 550, 500));
        // Destino is left at its default, and the read-back shows this element carries the photo
        // link.
        ElementoLayout foto = new() { Tipo = TipoElemento.QrCode, X = 50, Y = 600, Largura = 300, Altura = 300 };
        ElementoLayout galeria = new() { Tipo = TipoElemento.QrCode, X = 50, Y = 1200, Largura = 300, Altura = 300, Destino = DestinoQr.GaleriaDoEvento };
        // The two QR elements are passed in as extra layout elements next to the single window.
        var layout = CalculadorLayout.Calcular(600, 1800, [new(50, 100, 500, 400)], FormatoArte.Tirinha, [foto, galeria]);
        using var branca = Cor.Metades(10, 10, SKColors.White, SKColors.White);

        // ConteudoQr takes the photo link first and the gallery link second.
        using (var folha = Montador.Montar(layout, arte, [branca], false, qr: new ConteudoQr("https://exemplo.com/f/abc", "https://exemplo.com/g/evento")))
        {
            Assert.Equal("https://exemplo.com/f/abc", Ler(folha, new SKRectI(0, 550, 600, 950)));
            // The same photo QR also appears in the second copy, 600 px to the right.
            Assert.Equal("https://exemplo.com/f/abc", Ler(folha, new SKRectI(600, 550, 1200, 950)));
            Assert.Equal("https://exemplo.com/g/evento", Ler(folha, new SKRectI(0, 1150, 600, 1550)));
        }

        // Sem link de galeria esse QR não sai: fica a arte no lugar dele.
        var semGaleria = new ConteudoQr("https://exemplo.com/f/abc", null!);
        // A null gallery link keeps the photo QR printable but drops the gallery QR, and a blank
        // photo link drops the photo QR.
        Assert.True(QrNaFolha.SaiImpresso(foto, semGaleria));
        Assert.False(QrNaFolha.SaiImpresso(galeria, semGaleria));
        Assert.False(QrNaFolha.SaiImpresso(foto, new ConteudoQr(" ", "x")));
        // Inside the box of the dropped gallery QR, the art's navy remains.
        using (var folha = Montador.Montar(layout, arte, [branca], false, qr: semGaleria))
            Assert.Equal(SKColors.Navy, folha.GetPixel(200, 1350));
    }

    [Fact]
    public void MatrizSemFolgaEAsReguasDoEditor()
    {
        var matriz = QrNaFolha.Matriz("abc");
        // Versão 1 (21 módulos) sem a zona quieta: o canto é o padrão localizador.
        Assert.Equal(21, matriz.GetLength(0));
        // The corners (0,0), (20,0) and (0,20) are dark finder modules, while (7,7) is the light
        // separator just outside the top-left finder.
        Assert.True(matriz[0, 0] && matriz[20, 0] && matriz[0, 20] && !matriz[7, 7]);

        // 236 px at 300 dpi is 2 cm, so a 236 px smaller side passes, while 200 px (about 1.7 cm)
        // triggers the 2 cm warning.
        Assert.Null(QrNaFolha.AvisoTamanho(new ElementoLayout { Largura = 900, Altura = 236 }));
        Assert.Contains("2 cm", QrNaFolha.AvisoTamanho(new ElementoLayout { Largura = 200, Altura = 900 }));

        // Default colors pass; light gray modules, or white modules on a black background, are
        // flagged.
        Assert.False(QrNaFolha.PoucoContraste(new ElementoLayout()));
        Assert.True(QrNaFolha.PoucoContraste(new ElementoLayout { CorQuadradinhos = "#FFAAAAAA" }));
        Assert.True(QrNaFolha.PoucoContraste(new ElementoLayout { CorQuadradinhos = "#FFFFFFFF", CorFundoQr = "#FF000000" }));
    }

    /// <summary>Lê o QR de um trecho da folha.</summary>
    private static string? Ler(SKBitmap folha, SKRectI trecho)
    {
        // ZXing gets a Gray8 buffer, filled row by row, with the green channel used as luminance.
        var cinza = new byte[trecho.Width * trecho.Height];
        for (var y = 0; y < trecho.Height; y++)
            for (var x = 0; x < trecho.Width; x++)
                cinza[y * trecho.Width + x] = folha.GetPixel(trecho.Left + x, trecho.Top + y).Green;
        var fonte = new RGBLuminanceSource(cinza, trecho.Width, trecho.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        // A null result from decode becomes a null string.
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(fonte)))?.Text;
    }
}
