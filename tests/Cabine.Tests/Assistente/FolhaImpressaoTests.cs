/*
 * Checks the sheets FolhaImpressao builds from a tablet art. Each format name, in any letter case,
 * must give a 300 dpi JPEG of the expected size holding the expected number of side-by-side
 * copies, and unknown names or unreadable photos are refused.
 */
using Cabine.Assistente;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Assistente;

public class FolhaImpressaoTests
{
    [Theory]
    [InlineData("Tirinha", 600, 1800, 1200, 1800, 2)]
    [InlineData("polaroid", 900, 1200, 1800, 1200, 2)]
    [InlineData("HORIZONTAL10X15", 1800, 1200, 1800, 1200, 1)]
    [InlineData("vertical10x15", 1200, 1800, 1200, 1800, 1)]
    public void CadaFormatoDaAFolhaComAsCopiasDaArte(string nome, int larguraArte, int alturaArte, int largura, int altura, int copias)
    {
        // Arte com a metade esquerda vermelha e a direita azul: cada cópia repete as duas metades.
        using var arte = new SKBitmap(larguraArte, alturaArte);
        arte.Erase(SKColors.Red);
        arte.Erase(SKColors.Blue, new SKRectI(larguraArte / 2, 0, larguraArte, alturaArte));
        using var dados = arte.Encode(SKEncodedImageFormat.Jpeg, 95);

        var folha = FolhaImpressao.Montar(dados.ToArray(), FolhaImpressao.Formato(nome)!.Value);

        Assert.Equal(300, JpegDpi.Ler(folha));
        using var lida = SKBitmap.Decode(folha);
        Assert.Equal((largura, altura), (lida.Width, lida.Height));
        for (var i = 0; i < copias; i++)
        {
            // Each copy owns a slice of width largura / copias, and sampling at a quarter and
            // three quarters of that slice hits its red and blue halves. For Tirinha the slice is
            // 1200 / 2 = 600, so copy 0 is sampled at x 150 and 450 and copy 1 at 750 and 1050.
            var esquerda = lida.GetPixel((int)((i + 0.25) * largura / copias), altura / 2);
            var direita = lida.GetPixel((int)((i + 0.75) * largura / copias), altura / 2);
            Assert.True(esquerda.Red > 200 && esquerda.Blue < 60, $"cópia {i + 1}: {esquerda}");
            Assert.True(direita.Blue > 200 && direita.Red < 60, $"cópia {i + 1}: {direita}");
        }
    }

    [Fact]
    public void NomeDesconhecidoDaNuloEFotoIlegivelLanca()
    {
        Assert.Null(FolhaImpressao.Formato("Panorama"));
        Assert.Null(FolhaImpressao.Formato(null));
        Assert.Throws<InvalidDataException>(() => FolhaImpressao.Montar([0xFF, 0xD8, 1, 2, 3], FormatoArte.Polaroid));
    }
}
