/*
 * Checks background images. Ready-made ones are listed in a fundos.json beside the program and
 * referenced with a "pb:" prefix; the event's own images are plain files. The tests also cover
 * swapping between horizontal and vertical versions.
 */
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public class BibliotecaFundosTests
{
    [Fact]
    public void FundosProntosAoLadoDoProgramaEOsCincoDoEvento()
    {
        // Writes into the test output folder, which is where the ready-made list is read from.
        // SUMIU has no image file, so only VITRINE is listed.
        string pasta = Path.Combine(AppContext.BaseDirectory, "Fundos");
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "fundos.json"),
            """[{"id":"VITRINE","nome":"Vitrine","categoria":"Casamento"},{"id":"SUMIU","nome":"Sumiu","categoria":"Casamento"}]""");
        File.WriteAllBytes(Path.Combine(pasta, "VITRINE_h.jpg"), Desenho.Jpeg(4, 4, SKColors.Red));
        using var evento = new PastaTemporaria();
        foreach (var nome in "abcde") File.WriteAllBytes(evento[$"{nome}.jpg"], Desenho.Jpeg(4, 4, SKColors.Blue));

        Assert.Equal("VITRINE", Assert.Single(BibliotecaFundos.Prontos()).Id);
        Assert.Equal("Vitrine", BibliotecaFundos.Nome("pb:VITRINE"));
        Assert.Equal(Path.Combine(pasta, "VITRINE_h.jpg"), BibliotecaFundos.Caminho("pb:VITRINE", evento.Caminho));
        // A path to an event image is reduced to its file name inside the event folder.
        Assert.Equal(evento["a.jpg"], BibliotecaFundos.Caminho("outra/pasta/a.jpg", evento.Caminho));
        var config = new ConfigEvento { FundosFoto = ["pb:VITRINE", "pb:SUMIU", "a.jpg", "a.jpg", "sumiu.jpg", "b.jpg", "c.jpg", "d.jpg", "e.jpg"] };
        // The event list drops the ready-made entry and the file that do not exist, removes the
        // repeated a.jpg, and stops at five entries, which leaves out e.jpg.
        Assert.Equal(["pb:VITRINE", "a.jpg", "b.jpg", "c.jpg", "d.jpg"], BibliotecaFundos.DoEvento(config, evento.Caminho));
    }

    /// <summary>
    /// The _h or _v suffix is swapped to match the photo. A photo taller than wide gets _v, any
    /// other gets _h, and the name is kept when the partner file does not exist.
    /// </summary>
    [Theory]
    [InlineData("X_h.jpg", 1080, 1920, "X_v.jpg")]
    [InlineData("X_v.jpg", 100, 100, "X_h.jpg")]   // a foto quadrada conta como deitada
    [InlineData("Y_h.jpg", 1080, 1920, "Y_h.jpg")] // sem o par, fica o que veio
    public void VersaoParaFotoTrocaPelaOrientacaoDaFoto(string arquivo, int largura, int altura, string esperado)
    {
        using var pasta = new PastaTemporaria();
        foreach (var nome in new[] { "X_h.jpg", "X_v.jpg", "Y_h.jpg" }) File.WriteAllText(pasta[nome], "");
        Assert.Equal(pasta[esperado], BibliotecaFundos.VersaoParaFoto(pasta[arquivo], largura, altura));
    }
}
