/*
 * Covers the file-name helpers in NomesArquivo: building session and photo names from a timestamp,
 * picking a free path by numbering, confining a name to a folder, and turning free text into a
 * folder-safe name.
 */
using Cabine.Core.Eventos;

namespace Cabine.Tests.Eventos;

public class NomesArquivoTests
{
    [Fact]
    public void NomesDaSessaoECaminhoLivre()
    {
        using var pasta = new PastaTemporaria();
        string sessao = NomesArquivo.NovaSessao(new DateTime(2026, 5, 1, 14, 3, 7, 250));
        // The session name is the timestamp as date, time and milliseconds joined by underscores;
        // originals add _n, and the print name adds nothing before .jpg.
        Assert.Equal(("20260501_140307_250", "20260501_140307_250_2.jpg", "20260501_140307_250.jpg"), (sessao, NomesArquivo.Original(sessao, 2), NomesArquivo.Impressao(sessao)));

        Assert.Equal(pasta["foto.jpg"], NomesArquivo.CaminhoLivre(pasta["foto.jpg"]));
        File.WriteAllText(pasta["foto.jpg"], "");
        File.WriteAllText(pasta["foto-2.jpg"], "");
        // Numbered names skip those already taken, so with foto.jpg and foto-2.jpg present the
        // result is foto-3.jpg.
        Assert.Equal(pasta["foto-3.jpg"], NomesArquivo.CaminhoLivre(pasta["foto.jpg"]));
    }

    [Theory]
    [InlineData("x.png", "x.png")]
    [InlineData("../x.png", "x.png")]
    [InlineData("sub/x.png", "x.png")]
    [InlineData("..", null)]
    [InlineData(".", null)]
    [InlineData("sub/", null)]
    [InlineData(" ", null)]
    public void DentroFicaNaPastaOuRecusa(string nome, string? esperado)
    {
        string pasta = Path.Combine(Path.GetTempPath(), "Arte");
        // Only the file-name part is kept, so ../ and sub/ cannot leave the folder; a name with no
        // file part, or a blank one, gives null.
        Assert.Equal(esperado is null ? null : Path.Combine(pasta, esperado), NomesArquivo.Dentro(pasta, nome));
    }

    [Theory]
    [InlineData(" A/B. ", 60, "A_B")]
    [InlineData("a\tb", 60, "a_b")]
    [InlineData("abcd. efg", 5, "abcd")]
    [InlineData("con", 60, "_con")]
    [InlineData("...", 60, "_")]
    public void SanitizarDaUmNomeSeguroDePasta(string nome, int tamanho, string esperado)
        => Assert.Equal(esperado, NomesArquivo.Sanitizar(nome, tamanho));
}
