/*
 * Checks that creating the default strip template writes the logo and background files into the
 * given resource folder and places the logo as an image element.
 */
using Cabine.Core.Layout;

namespace Cabine.Tests.Layout;

public class ModelosLayoutTests
{
    [Fact]
    public void ModeloComMolduraGravaOLogoEOFundoNaPastaDeRecursos()
    {
        using var pasta = new PastaTemporaria();

        var projeto = ModelosLayout.Criar(ModelosLayout.PadraoTirinha, pastaRecursos: pasta.Caminho);

        Assert.Equal(FormatoArte.Tirinha, projeto.Formato);
        Assert.True(projeto.EspacosDeFoto > 0);
        Assert.True(File.Exists(pasta[ModelosLayout.ArquivoLogoIxtaLia]));
        Assert.True(File.Exists(pasta[projeto.ImagemFundo!]));
        Assert.Contains(projeto.Elementos, e => e.Tipo == TipoElemento.Imagem && e.Arquivo == ModelosLayout.ArquivoLogoIxtaLia);
    }
}
