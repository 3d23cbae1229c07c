/*
 * Runs each FiltroFoto on a one-pixel bitmap and checks that the color shifts the way the filter's
 * name promises. The spread between the largest and smallest channel serves as a measure of
 * saturation.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class FiltrosFotoTests
{
    [Fact]
    public void CadaFiltroMudaACorComoDizONome()
    {
        SKColor laranja = new(200, 120, 60), cinza = new(128, 128, 128);
        // For orange (200, 120, 60) the spread is 200 - 60 = 140; Vivo must raise it and Suave
        // must lower it.
        static int Faixa(SKColor c) => Math.Max(c.Red, Math.Max(c.Green, c.Blue)) - Math.Min(c.Red, Math.Min(c.Green, c.Blue));

        Assert.Equal(laranja, Aplicar(laranja, FiltroFoto.Nenhum));
        var pb = Aplicar(laranja, FiltroFoto.PretoBranco);
        Assert.True(pb.Red == pb.Green && pb.Green == pb.Blue, pb.ToString());
        var sepia = Aplicar(cinza, FiltroFoto.Sepia);
        Assert.True(sepia.Red > sepia.Green && sepia.Green > sepia.Blue, sepia.ToString());
        var quente = Aplicar(cinza, FiltroFoto.Quente);
        Assert.True(quente.Red > 128 && quente.Blue < 128, quente.ToString());
        var frio = Aplicar(cinza, FiltroFoto.Frio);
        Assert.True(frio.Red < 128 && frio.Blue > 128, frio.ToString());
        Assert.True(Faixa(Aplicar(laranja, FiltroFoto.Vivo)) > Faixa(laranja));
        // Neutral gray has no color for Vivo to boost, so every channel must stay within 1 of 128.
        Cor.Perto(cinza, Aplicar(cinza, FiltroFoto.Vivo), 1);
        Assert.True(Faixa(Aplicar(laranja, FiltroFoto.Suave)) < Faixa(laranja));
        // Suave must lift pure black off zero red.
        Assert.True(Aplicar(SKColors.Black, FiltroFoto.Suave).Red > 0);
    }

    private static SKColor Aplicar(SKColor cor, FiltroFoto filtro)
    {
        using var foto = Desenho.Arte(1, 1, cor);
        using var saida = FiltrosFoto.Aplicar(foto, filtro);
        return saida.GetPixel(0, 0);
    }
}
