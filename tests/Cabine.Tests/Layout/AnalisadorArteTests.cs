/*
 * Feeds painted art bitmaps and PNG files to AnalisadorArte.Analisar and checks its verdict. The
 * verdict covers the windows found, sorted in reading order, the layout built from them, the
 * format guessed from the art size, a low-resolution warning, and errors for opaque or unreadable
 * files. Images come from the Desenho helpers, and files go into a PastaTemporaria.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class AnalisadorArteTests
{
    [Fact]
    public void AchaOsBuracosNaOrdemDeLeituraEOLayoutDaFolha()
    {
        // Tirinha 600 x 1800 com duas janelas, a de baixo desenhada primeiro.
        using var arte = Desenho.Arte(600, 1800, SKColors.Navy, new SKRectI(50, 900, 550, 1300), new SKRectI(50, 100, 550, 500));

        var analise = AnalisadorArte.Analisar(arte);

        Assert.True(analise.Valida);
        // The lower window is drawn first, yet the list starts with the one at Y 100, so the order
        // comes from position. Retangulo is X, Y, width, height, so SKRectI (50, 100, 550, 500)
        // becomes (50, 100, 500, 400).
        Assert.Equal([new Retangulo(50, 100, 500, 400), new Retangulo(50, 900, 500, 400)], analise.Buracos);
        // Two windows give two photos per session, and a strip puts two copies on its sheet, so
        // there are two art areas.
        Assert.Equal(2, analise.Layout!.FotosPorSessao);
        Assert.Equal(2, analise.Layout.AreasArte.Count);
    }

    [Fact]
    public void AResolucaoSeMedePeloLadoMaiorDoFormato()
    {
        // Polaroid: 1200 px no lado de 4 polegadas são 300 dpi; tirinha: 720 px em 6 polegadas são 120.
        using var polaroid = Desenho.Arte(900, 1200, SKColors.Navy, new SKRectI(100, 100, 800, 900));
        var boa = AnalisadorArte.Analisar(polaroid);
        Assert.Equal(FormatoArte.Polaroid, boa.Formato);
        Assert.DoesNotContain(boa.Avisos, a => a.Contains("Resolução"));

        using var tirinha = Desenho.Arte(240, 720, SKColors.Navy, new SKRectI(20, 40, 220, 200));
        // 720 px over the 6-inch long side is 120 dpi, and the warning starts with that number.
        Assert.Contains(AnalisadorArte.Analisar(tirinha).Avisos, a => a.StartsWith("Resolução muito baixa (120 dpi)"));
    }

    [Fact]
    public void ArteSemTransparenciaOuIlegivelEhRecusada()
    {
        using var pasta = new PastaTemporaria();
        // Art that is all white and opaque gets an error and no layout.
        var opaca = AnalisadorArte.Analisar(Desenho.Png(pasta["opaca.png"], Desenho.Arte(900, 1200, SKColors.White)));
        Assert.False(opaca.Valida);
        Assert.Contains(opaca.Erros, e => e.Contains("não tem área transparente"));
        Assert.Null(opaca.Layout);

        File.WriteAllBytes(pasta["lixo.png"], [1, 2, 3]);
        // Three bytes that are not an image give exactly one error, about not being able to open
        // the file, and no exception.
        Assert.Contains("Não foi possível abrir", Assert.Single(AnalisadorArte.Analisar(pasta["lixo.png"]).Erros));
    }
}
