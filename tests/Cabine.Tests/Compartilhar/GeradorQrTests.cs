/*
 * Round-trips a generated QR code. The PNG is decoded with SkiaSharp, copied to RGBA and read back
 * with ZXing to confirm both the barcode format and the text.
 */
using Cabine.Core.Compartilhar;
using SkiaSharp;
using ZXing;

namespace Cabine.Tests.Compartilhar;

public class GeradorQrTests
{
    [Fact]
    public void PngLidoDeVoltaDaOConteudo()
    {
        const string conteudo = "https://site.com/f/ABCDEFGH2345";
        using var png = SKBitmap.Decode(GeradorQr.Png(conteudo, 6));
        using var rgba = png.Copy(SKColorType.Rgba8888);
        var fonte = new RGBLuminanceSource(rgba.Bytes, rgba.Width, rgba.Height, RGBLuminanceSource.BitmapFormat.RGBA32);

        var lido = new BarcodeReaderGeneric().Decode(fonte);
        Assert.Equal((BarcodeFormat.QR_CODE, conteudo), (lido?.BarcodeFormat, lido?.Text));
        // The image width is a whole multiple of the second argument passed to Png, here 6.
        Assert.Equal(0, rgba.Width % 6);
    }
}
