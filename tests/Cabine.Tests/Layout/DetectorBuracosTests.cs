using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class DetectorBuracosTests
{
    [Fact]
    public void AchaAsRegioesNaOrdemDeLeituraEAjustaACaixa()
    {
        // A e B na mesma faixa (Y 100 e 120, tolerância 50), C embaixo, e um furinho abaixo de 1%.
        using var arte = Desenho.Arte(1000, 1000, SKColors.White,
            new SKRectI(600, 100, 900, 300), new SKRectI(100, 600, 900, 900), new SKRectI(100, 120, 400, 320), new SKRectI(10, 950, 30, 970));
        Retangulo a = new(600, 100, 300, 200), b = new(100, 120, 300, 200), c = new(100, 600, 800, 300);

        Assert.True(DetectorBuracos.TemTransparencia(arte));
        Assert.Equal([b, a, c], DetectorBuracos.Detectar(arte));
        Assert.Equal(4, DetectorBuracos.Detectar(arte, areaMinima: 0).Count);

        // A caixa cresce até as regiões inteiras que toca; sem tocar nenhuma, null.
        Assert.Equal(a, DetectorBuracos.AjustarAoRecorte(arte, new Retangulo(650, 150, 20, 20)));
        Assert.Equal(new Retangulo(100, 100, 800, 220), DetectorBuracos.AjustarAoRecorte(arte, new Retangulo(350, 200, 300, 10)));
        Assert.Null(DetectorBuracos.AjustarAoRecorte(arte, new Retangulo(450, 400, 100, 100)));

        using var opaca = Desenho.Arte(50, 50, SKColors.White);
        Assert.False(DetectorBuracos.TemTransparencia(opaca));
    }
}
