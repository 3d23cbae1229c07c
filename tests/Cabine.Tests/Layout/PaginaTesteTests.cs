/*
 * Generates the test page for several formats and checks its size and the black, red and blue
 * bands near the left edge. It also checks that the dashed gray cut line down the middle appears
 * only for the strip.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class PaginaTesteTests
{
    [Theory]
    [InlineData(FormatoArte.Tirinha, true)]
    [InlineData(FormatoArte.Vertical10x15, false)]
    [InlineData(FormatoArte.Polaroid, false)]
    public void PaginaNaMedidaDaFolhaComOCorteSoNaTirinha(FormatoArte formato, bool corte)
    {
        using var pagina = PaginaTeste.Gerar(formato);

        Assert.Equal(Formatos.Folha(formato), (pagina.Width, pagina.Height));
        var meio = pagina.Height / 2;
        Assert.Equal(SKColors.Black, pagina.GetPixel(1, meio));
        Assert.Equal(SKColors.Red, pagina.GetPixel(23, meio));
        Assert.Equal(SKColors.Blue, pagina.GetPixel(46, meio));
        // A linha de corte tracejada desce pelo meio, longe da cruz e dos textos.
        var coluna = Enumerable.Range(200, 300).Select(y => pagina.GetPixel(pagina.Width / 2, y)).ToList();
        Assert.Equal(corte, coluna.Contains(SKColors.Gray));
        Assert.Contains(SKColors.White, coluna);
    }
}
