/*
 * Runs each artistic effect on a small test figure. It checks that the output keeps its size,
 * differs visibly from the input, has a display name, and passes validation unchanged.
 */
using Cabine.Core.Efeitos;
using SkiaSharp;

namespace Cabine.Tests.Efeitos;

public class EfeitosArtisticosTests
{
    [Theory]
    [InlineData(EfeitoArtistico.Cartoon, "Cartoon")]
    [InlineData(EfeitoArtistico.Lapis, "Desenho a lápis")]
    [InlineData(EfeitoArtistico.Quadrinhos, "HQ (quadrinhos)")]
    [InlineData(EfeitoArtistico.Aquarela, "Aquarela")]
    [InlineData(EfeitoArtistico.PopArt, "Pop art")]
    [InlineData(EfeitoArtistico.PretoBrancoDramatico, "Preto e branco dramático")]
    public void CadaEstiloDaUmaFotoDoMesmoTamanhoDiferente(EfeitoArtistico efeito, string nome)
    {
        using var foto = Figura.Pessoa(64, 48, new SKColor(40, 90, 200));
        using var saida = EfeitosArtisticos.Aplicar(foto, efeito);
        Assert.Equal((64, 48), (saida.Width, saida.Height));
        // Diferenca averages the absolute channel differences over the whole 64×48 frame, and a
        // value above 3 means the effect changed the picture.
        Assert.True(Figura.Diferenca(foto, saida, new SKRectI(0, 0, 64, 48)) > 3);
        Assert.Equal(nome, EfeitosArtisticos.Nome(efeito));
        Assert.Equal(efeito, EfeitosArtisticos.Valido(efeito));
    }
}
