using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class MontadorTests
{
    [Fact]
    public void FotosSaemNasJanelasDeCadaCopiaSobAArte()
    {
        // A primeira janela vai de borda a borda da cópia.
        using var arte = Desenho.Arte(600, 1800, SKColors.Navy, new SKRectI(0, 100, 600, 500), new SKRectI(50, 900, 550, 1300));
        var layout = CalculadorLayout.Calcular(600, 1800, [new(0, 100, 600, 400), new(50, 900, 500, 400)], FormatoArte.Tirinha);
        using var foto1 = Cor.Metades(100, 80, SKColors.Red, SKColors.Blue);
        using var foto2 = Cor.Metades(100, 80, SKColors.Lime, SKColors.Lime);

        using (var folha = Montador.Montar(layout, arte, [foto1, foto2], espelhar: false))
        {
            Assert.Equal(Formatos.Folha(FormatoArte.Tirinha), (folha.Width, folha.Height));
            Cor.Perto(SKColors.Red, folha.GetPixel(100, 300));
            Cor.Perto(SKColors.Blue, folha.GetPixel(500, 300));
            Cor.Perto(SKColors.Lime, folha.GetPixel(300, 1100));
            Cor.Perto(SKColors.Red, folha.GetPixel(700, 300));   // a segunda cópia
            Cor.Perto(SKColors.Blue, folha.GetPixel(599, 300));  // sem a sangria da vizinha
            Assert.Equal(SKColors.Navy, folha.GetPixel(300, 700));

            using var copia = Montador.RecortarUmaCopia(folha, layout);
            Assert.Equal((600, 1800), (copia.Width, copia.Height));
            Cor.Perto(SKColors.Red, copia.GetPixel(100, 300));
        }

        // Espelhada, a foto troca de lado; o filtro pinta as fotos e deixa a arte como está.
        using (var folha = Montador.Montar(layout, arte, [foto1, foto2], espelhar: true, filtro: FiltroFoto.PretoBranco))
        {
            var esquerda = folha.GetPixel(100, 300);
            Assert.True(esquerda.Red == esquerda.Blue && esquerda.Blue < 50, esquerda.ToString());
            Assert.Equal(SKColors.Navy, folha.GetPixel(300, 700));
        }

        Assert.Throws<ArgumentException>(() => Montador.Montar(layout, arte, [foto1], espelhar: false));
    }

    [Theory]
    [InlineData(0.5, 0, 0, 150, 0, 900, 900)]     // zoom abaixo de 1 conta como 1
    [InlineData(2, 0, 0, 375, 225, 450, 450)]
    [InlineData(9, 0, 0, 487.5, 337.5, 225, 225)] // e acima de 4 como 4
    [InlineData(1, 1, 0, 300, 0, 900, 900)]
    [InlineData(1, -3, -1, 0, 0, 900, 900)]       // deslocamento limitado à sobra
    public void RecortePreencheSemDeformar(double zoom, double dx, double dy, float x, float y, float l, float a)
    {
        Assert.Equal(SKRect.Create(x, y, l, a), Montador.RecortePreencher(1200, 900, 400, 400, zoom, dx, dy));
    }
}

/// <summary>Fotos e comparações de cor dos testes de layout.</summary>
internal static class Cor
{
    /// <summary>Foto com a metade esquerda numa cor e a direita noutra.</summary>
    public static SKBitmap Metades(int largura, int altura, SKColor esquerda, SKColor direita)
    {
        var foto = new SKBitmap(largura, altura);
        foto.Erase(esquerda);
        foto.Erase(direita, new SKRectI(largura / 2, 0, largura, altura));
        return foto;
    }

    public static void Perto(SKColor esperada, SKColor real, int folga = 6) =>
        Assert.True(Math.Abs(esperada.Red - real.Red) <= folga && Math.Abs(esperada.Green - real.Green) <= folga &&
                    Math.Abs(esperada.Blue - real.Blue) <= folga, $"esperada {esperada}, veio {real}");
}
