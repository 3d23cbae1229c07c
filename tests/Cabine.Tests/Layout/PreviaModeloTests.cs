/*
 * Checks preview images: either one copy or the whole sheet, scaled to a fixed height, with the
 * windows filled in dark gray or with the given photos. It also checks the gray fallback of
 * FotosExemplo and the rule order in SugerirPeloNome.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class PreviaModeloTests
{
    [Fact]
    public void PreviaEhUmaCopiaReduzidaComAsFotosDoModeloOuOCinza()
    {
        using var arte = Desenho.Arte(600, 1800, SKColors.Navy, new SKRectI(0, 0, 600, 600), new SKRectI(0, 1200, 600, 1800));
        var layout = CalculadorLayout.Calcular(600, 1800, [new(0, 0, 600, 600), new(0, 1200, 600, 600)], FormatoArte.Tirinha);

        // Sem exemplo: cinza escuro nas janelas; a cópia de 600 x 1800 vira 333 x 1000.
        using (var previa = PreviaModelo.Gerar(arte, layout, TipoExemplo.Nenhum))
        {
            // A 600 x 1800 copy scaled to the height AlturaMaxima, 1000, is 600 × 1000 / 1800 =
            // 333.3 wide, which becomes 333.
            Assert.Equal((333, PreviaModelo.AlturaMaxima), (previa.Width, previa.Height));
            Cor.Perto(new SKColor(42, 42, 42), previa.GetPixel(166, 100));
            // Y 500 in the preview maps to Y 900 in the art, between the two windows, so the navy
            // of the art shows.
            Assert.Equal(SKColors.Navy, previa.GetPixel(166, 500));
        }

        // Uma foto própria serve às duas poses; a folha inteira mantém as duas cópias.
        using (var previa = PreviaModelo.Gerar(arte, layout, TipoExemplo.Nenhum, [Desenho.Jpeg(60, 60, SKColors.Red)], folhaInteira: true))
        {
            // The whole sheet is two copies, 1200 x 1800, which scales to 666 x 1000.
            Assert.Equal((666, 1000), (previa.Width, previa.Height));
            // Pixel (500, 900) falls in the lower window of the second copy; the single red photo
            // fills that second pose too.
            Cor.Perto(SKColors.Red, previa.GetPixel(500, 900), 12);
        }
    }

    [Fact]
    public void SemAsFotosDeExemploEmbutidasOExemploSaiCinzaNaMedidaPedida()
    {
        using var foto = FotosExemplo.Gerar(TipoExemplo.Casamento, 3, 4, 300)!;
        // With no sample photos to draw on, the result is a plain dark gray bitmap of the size the
        // test pins.
        Assert.Equal((16, 300), (foto.Width, foto.Height));
        Assert.Equal(new SKColor(0x2A, 0x2A, 0x2A), foto.GetPixel(8, 150));
    }

    /// <summary>
    /// The first matching rule decides: a wedding name that also contains festa stays Casamento, 15
    /// anos beats Festa, Festa da empresa is a birthday, and a name with no match falls back to
    /// Casamento.
    /// </summary>
    [Theory]
    [InlineData("Casamento Ana e Leo - festa", TipoExemplo.Casamento)]
    [InlineData("Festa de 15 anos da Bia", TipoExemplo.Debutante)]
    [InlineData("Festa da empresa", TipoExemplo.Aniversario)]
    [InlineData("Congresso de Medicina", TipoExemplo.Corporativo)]
    [InlineData("Evento", TipoExemplo.Casamento)]
    public void SugereOTipoPeloNomeNaOrdemDasRegras(string nome, TipoExemplo tipo) =>
        Assert.Equal(tipo, FotosExemplo.SugerirPeloNome(nome));
}
