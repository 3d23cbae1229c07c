/*
 * Checks that the vendor and model strings a camera reports become the names shown to guests, and
 * that Canon bodies also show their other market name in parentheses. Both are pure string
 * functions, so each case is one call and one equality.
 */
using Cabine.Core.Camera;

namespace Cabine.Tests.Camera;

public class NomesCamerasTests
{
    /// <summary>
    /// Rows cover Sony prefixes dropped with mark numbers turned into roman numerals, the Nikon
    /// underscore suffix, names passed through as they are, and a blank model falling back to a
    /// generic label with the brand.
    /// </summary>
    [Theory]
    [InlineData("Sony", "Sony ILCE-7RM4", "Sony a7R IV")]
    [InlineData("Sony", "ILCE-6400", "Sony a6400")]
    [InlineData("Sony", "DSC-RX100M7", "Sony RX100 VII")]
    [InlineData("Sony", "ILME-FX3", "Sony FX3")]
    [InlineData("Nikon", "Z 6_2", "Nikon Z6 II")]
    [InlineData("Nikon", "D750", "Nikon D750")]
    [InlineData("Fujifilm", "X-T4", "Fujifilm X-T4")]
    [InlineData("Sony", " ", "Câmera Sony")]
    public void ModeloViraONomeDeVenda(string marca, string modelo, string nome)
        => Assert.Equal(nome, NomesCameras.Comercial(marca, modelo));

    /// <summary>
    /// The second row shows that the lookup ignores case and trailing space and that the result is
    /// trimmed. A body with no counterpart, like the R5, comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Canon EOS 800D", "Canon EOS 800D (Rebel T7i)")]
    [InlineData("canon eos rebel t7i ", "canon eos Rebel t7i (800D)")]
    [InlineData("Canon EOS Rebel T7", "Canon EOS Rebel T7 (2000D)")]
    [InlineData("Canon EOS R5", "Canon EOS R5")]
    public void CanonGanhaOOutroNome(string nome, string esperado)
        => Assert.Equal(esperado, NomesCameras.CanonComOutroNome(nome));
}
