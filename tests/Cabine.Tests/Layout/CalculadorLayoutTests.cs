using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class CalculadorLayoutTests
{
    [Fact]
    public void RepeteAArteCentradaNoSetorComAMesmaEscala()
    {
        Retangulo[] buracos = [new(0, 0, 300, 450), new(300, 450, 300, 450)];

        // Tirinha na medida: duas cópias lado a lado, 300 dpi, poses [1, 1] = uma foto por sessão.
        var tirinha = CalculadorLayout.Calcular(600, 1800, buracos, FormatoArte.Tirinha, poses: [1, 1]);
        Assert.Equal([new Retangulo(0, 0, 600, 1800), new Retangulo(600, 0, 600, 1800)], tirinha.AreasArte);
        Assert.Equal(new PosicaoFoto(1, new Retangulo(900, 450, 300, 450)), tirinha.Fotos[3]);
        Assert.Equal((1, 300.0), (tirinha.FotosPorSessao, tirinha.DpiEfetivo));

        // 600 x 900 num setor de 900 x 1200: escala 4/3, cópias de 800 centradas (x 50 e 950), 225 dpi.
        var polaroid = CalculadorLayout.Calcular(600, 900, buracos, FormatoArte.Polaroid);
        Assert.Equal([new Retangulo(50, 0, 800, 1200), new Retangulo(950, 0, 800, 1200)], polaroid.AreasArte);
        Assert.Equal([1, 2, 1, 2], polaroid.Fotos.Select(f => f.NumeroFoto));
        Assert.Equal(new Retangulo(1350, 600, 400, 600), polaroid.Fotos[3].Area);
        Assert.Equal((2, 225.0), (polaroid.FotosPorSessao, polaroid.DpiEfetivo));

        // 10x15 em meia medida: uma cópia só, escala 2, 150 dpi.
        var vertical = CalculadorLayout.Calcular(600, 900, buracos, FormatoArte.Vertical10x15);
        Assert.Equal([new Retangulo(0, 0, 1200, 1800)], vertical.AreasArte);
        Assert.Equal(150.0, vertical.DpiEfetivo);

        Assert.Throws<ArgumentException>(() => CalculadorLayout.Calcular(600, 1800, [], FormatoArte.Tirinha));
    }
}
