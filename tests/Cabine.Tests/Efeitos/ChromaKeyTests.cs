/*
 * Checks the chroma key: replacing a green, blue or chosen screen colour with a new background and
 * returning the alpha for each pixel, a preview that works on a copy, refusal when there is too
 * little screen, picking a colour from a click, and validating a screen colour.
 */
using Cabine.Core.Efeitos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public class ChromaKeyTests
{
    [Theory]
    [InlineData(0xFF00B400, CorTelaVerde.Verde, null)]
    [InlineData(0xFF1020C8, CorTelaVerde.Azul, null)]
    [InlineData(0xFFC82828, CorTelaVerde.Escolhida, "#C82828")]
    public void AplicarTrocaATelaPeloFundoNovo(uint tela, CorTelaVerde cor, string? escolhida)
    {
        using var foto = Figura.Pessoa(160, 120, new SKColor(tela));
        using var fundo = new SKBitmap(160, 120);
        fundo.Erase(SKColors.Yellow);

        float[]? alfa = ChromaKey.Aplicar(foto, fundo, new OpcoesTelaVerde(cor, escolhida));

        Assert.NotNull(alfa);
        // Indexes are row × 160 + column. The corner pixel (5,5) is fully replaced (0), and the
        // pixel (80,95) inside the torso is fully kept (1).
        Assert.Equal((0f, 1f), (alfa[5 * 160 + 5], alfa[95 * 160 + 80]));
        Assert.Equal(SKColors.Yellow, foto.GetPixel(5, 5));
        SKColor corpo = foto.GetPixel(80, 95);
        // Within 16 levels of the skin tone in red and green, the torso still counts as unchanged.
        Assert.True(Math.Abs(corpo.Red - Figura.Pele.Red) < 16 && Math.Abs(corpo.Green - Figura.Pele.Green) < 16, $"corpo {corpo}");
    }

    [Fact]
    public void PreviaTrocaATelaNumaCopiaEDizSeAchouTela()
    {
        using var foto = Figura.Pessoa(160, 120, new SKColor(0, 180, 0));
        // Passing null for the background, the preview is built on a new bitmap, and the photo
        // passed in keeps its green.
        using var previa = ChromaKey.Previa(foto, null, new OpcoesTelaVerde(), null, out bool achou);
        Assert.True(achou);
        Assert.Equal(new SKColor(0, 180, 0), foto.GetPixel(5, 5));
        SKColor canto = previa.GetPixel(5, 5);   // o degradê neutro
        Assert.True(canto.Blue > canto.Red && canto.Red > 150, $"canto {canto}");
    }

    [Fact]
    public void SemTelaBastanteNaoHaRecorte()
    {
        using var foto = Figura.Pessoa(160, 120, new SKColor(128, 128, 128));
        using var fundo = new SKBitmap(160, 120);
        Assert.Null(ChromaKey.Aplicar(foto, fundo, new OpcoesTelaVerde()));
        using var previa = ChromaKey.Previa(foto, null, new OpcoesTelaVerde(), null, out bool achou);
        Assert.False(achou);
        // With no screen colour in the grey background, Aplicar returns null and the preview
        // equals the input across the whole frame.
        Assert.Equal(0, Figura.Diferenca(foto, previa, new SKRectI(0, 0, 160, 120)));
    }

    [Fact]
    public void CorDoPontoEhAMediaEmVoltaDoCliqueDentroDaFoto()
    {
        using var foto = new SKBitmap(100, 50);
        // The left half is green and the right half red. Click positions are fractions of the
        // width and the height.
        foto.Erase(new SKColor(10, 200, 30), new SKRectI(0, 0, 50, 50));
        foto.Erase(new SKColor(200, 20, 40), new SKRectI(50, 0, 100, 50));
        // (0.1, 0.5) lands in the green half. (1.0, 1.0) falls on the edge, yet the average is
        // taken inside the image and uses only red pixels.
        Assert.Equal("#0AC81E", ChromaKey.CorDoPonto(foto, 0.1, 0.5));
        Assert.Equal("#C81428", ChromaKey.CorDoPonto(foto, 1.0, 1.0));
    }

    [Theory]
    [InlineData("#30C040", true)]
    [InlineData("#2030B0", true)]
    [InlineData("#808080", false)]   // cinza: nenhum canal domina
    [InlineData("#102418", false)]   // escura demais
    [InlineData("verde", false)]
    [InlineData(null, false)]
    public void CorDeTelaPedeCorSaturadaEClara(string? cor, bool valida) =>
        Assert.Equal(valida, ChromaKey.CorDeTela(cor));
}
