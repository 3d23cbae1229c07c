/*
 * Pins the sheet size, copy count and two-inch cut flag of each FormatoArte. It also checks that
 * Formatos.Detectar recognises art at each format's own size within a tolerance.
 */
using Cabine.Core.Layout;

namespace Cabine.Tests.Layout;

public class FormatosTests
{
    [Theory]
    [InlineData(FormatoArte.Polaroid, 1800, 1200, 2, false)]
    [InlineData(FormatoArte.Tirinha, 1200, 1800, 2, true)]
    [InlineData(FormatoArte.Horizontal10x15, 1800, 1200, 1, false)]
    [InlineData(FormatoArte.Vertical10x15, 1200, 1800, 1, false)]
    public void FolhaCopiasCorteEDeteccaoPelaArte(FormatoArte formato, int largura, int altura, int copias, bool corte)
    {
        Assert.Equal((largura, altura), Formatos.Folha(formato));
        Assert.Equal(copias, Formatos.Copias(formato));
        Assert.Equal(corte, Formatos.UsaCorteDuasPolegadas(formato));
        // A arte na medida de cada formato é detectada como ele.
        var (l, a) = ProjetoLayout.TamanhoArte(formato);
        // Round trip: the art size from ProjetoLayout.TamanhoArte must map back to the same
        // format.
        Assert.Equal(formato, Formatos.Detectar(l, a));
    }

    [Fact]
    public void DeteccaoRespeitaATolerancia()
    {
        // 620 against 600 is 20/600, about 3.3% off; the default tolerance accepts this, but a 1%
        // tolerance does not.
        Assert.Equal(FormatoArte.Tirinha, Formatos.Detectar(620, 1800));   // 3,3% fora
        Assert.Null(Formatos.Detectar(620, 1800, 0.01));
        Assert.Null(Formatos.Detectar(1000, 1000));
        // Square art and zero-width art match no format and give null.
        Assert.Null(Formatos.Detectar(0, 1800));
        // An enum value outside the defined ones throws instead of returning a size.
        Assert.Throws<ArgumentOutOfRangeException>(() => Formatos.Folha((FormatoArte)99));
    }
}
