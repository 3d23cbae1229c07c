/*
 * Checks that the segmentation model is found in the first given folder that holds it. It also
 * checks that the mask has one value between 0 and 1 for each pixel, high on the figure's head and
 * torso and low on the background.
 */
using Cabine.Core.Efeitos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public class SegmentadorPessoasTests
{
    [Fact]
    public void AchaOModeloNasPastasEDaUmaMascaraAltaNaPessoa()
    {
        using var vazia = new PastaTemporaria();
        // The empty folder alone yields null. Adding the output folder as a second candidate finds
        // the model there.
        Assert.Null(SegmentadorPessoas.EncontrarModelo(vazia.Caminho));
        string? modelo = SegmentadorPessoas.EncontrarModelo(vazia.Caminho, AppContext.BaseDirectory);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "u2net_human_seg.onnx"), modelo);

        using var ia = new SegmentadorPessoas(modelo!);
        using var foto = Figura.Pessoa(160, 120, new SKColor(0, 180, 0));
        // The mask is laid out row by row at the photo's size, so pixel (x, y) is at y × 160 + x.
        float[] m = ia.Mascara(foto);
        Assert.Equal(160 * 120, m.Length);
        Assert.All(m, v => Assert.InRange(v, 0f, 1f));
        Assert.True(m[90 * 160 + 80] > 0.9f && m[36 * 160 + 80] > 0.9f);   // tronco e cabeça
        Assert.True(m[10 * 160 + 10] < 0.1f && m[110 * 160 + 150] < 0.1f); // fundo
    }
}
