/*
 * Runs the whole photo processor using the person segmentation model placed beside the test
 * binaries. The tests replace, blur or grey the background behind the figure, run a green-screen
 * path that works without the model, and check the limit on output size. Two fixed rectangles
 * measure what changed.
 */
using Cabine.Core.Efeitos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public class ProcessadorFotoTests
{
    static readonly SKColor Verde = new(0, 180, 0);
    /// <summary>
    /// Fundo is the left strip, 20 pixels wide, and holds only background. Tronco lies inside the
    /// torso that Figura draws at 160×120, which spans x 48–112 and y 54–120.
    /// </summary>
    static readonly SKRectI Fundo = new(0, 0, 20, 120), Tronco = new(70, 80, 90, 110);

    /// <summary>
    /// Looks for the model only in the test output folder.
    /// </summary>
    static SegmentadorPessoas Ia() => new(SegmentadorPessoas.EncontrarModelo(AppContext.BaseDirectory)!);

    [Fact]
    public void TrocarPoeOFundoEscolhidoAtrasDaPessoa()
    {
        using var pasta = new PastaTemporaria();
        // The background differs in size from the photo, yet the output keeps the photo's 160×120.
        string fundo = Desenho.Png(pasta["fundo.png"], Desenho.Arte(200, 100, SKColors.Red));
        using var ia = Ia();
        using var foto = Figura.Pessoa(160, 120, Verde);

        using var saida = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.Trocar, fundo), ia);

        Assert.Equal((160, 120), (saida.Width, saida.Height));
        SKColor canto = saida.GetPixel(5, 5), corpo = saida.GetPixel(80, 95);
        Assert.True(canto.Red > 180 && canto.Green < 40, $"canto {canto}");
        // The corner turns red from the new background, while the torso keeps the high green and
        // blue of the skin tone.
        Assert.True(corpo.Green > 120 && corpo.Blue > 110, $"corpo {corpo}");
    }

    [Theory]
    [InlineData(ModoFundo.Desfocar)]
    [InlineData(ModoFundo.PretoBranco)]
    public void DesfocarEPretoBrancoMudamSoOFundo(ModoFundo modo)
    {
        using var ia = Ia();
        // The checkered background gives the blur and the grey filter something visible to change.
        using var foto = Figura.Pessoa(160, 120, Verde, new SKColor(60, 130, 60));

        using var saida = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(modo), ia);

        // The background strip must change by more than 10 levels on average, and the torso by
        // less than 2.
        Assert.True(Figura.Diferenca(foto, saida, Fundo) > 10);
        Assert.True(Figura.Diferenca(foto, saida, Tronco) < 2);
    }

    [Fact]
    public void TelaVerdeSemModeloAindaTiraOVerde()
    {
        using var pasta = new PastaTemporaria();
        string fundo = Desenho.Png(pasta["fundo.png"], Desenho.Arte(200, 100, SKColors.Red));
        using var foto = Figura.Pessoa(160, 120, Verde);

        // With no model, TelaVerde still keys out the green, so the corner becomes the red
        // background. The torso tolerance (8) is looser than when the model is used.
        using var saida = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(ModoFundo.TelaVerde, fundo), null);

        Assert.Equal(SKColors.Red, saida.GetPixel(5, 5));
        Assert.True(Figura.Diferenca(foto, saida, Tronco) < 8);
    }

    [Fact]
    public void OLadoMaiorFicaEm1800()
    {
        using var foto = new SKBitmap(1900, 20);
        using var saida = ProcessadorFoto.Processar(foto, new OpcoesEfeitos(), null);
        // Scaling 1900×20 so that the long side is 1800 gives a short side of 20 × 1800 / 1900 ≈
        // 18.9, which comes out as 19.
        Assert.Equal((1800, 19), (saida.Width, saida.Height));
    }
}
