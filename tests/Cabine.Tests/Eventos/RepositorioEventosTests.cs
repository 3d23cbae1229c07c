using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Eventos;

public class RepositorioEventosTests
{
    [Fact]
    public void SalvaListaECarregaCaindoNoBakQuandoOArquivoEstragou()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "festa", Nome = "Festa", CriadoEm = new DateTime(2026, 5, 1, 20, 0, 0) };
        repositorio.Salvar(evento);
        evento.Nome = "Festa da Ana";
        repositorio.Salvar(evento);

        Assert.Equal("Festa da Ana", Assert.Single(repositorio.Listar()).Nome);
        Assert.Equal("Festa da Ana", repositorio.Carregar("festa")!.Nome);

        // O salvamento anterior ficou como .bak e socorre quando o arquivo principal estraga.
        File.WriteAllText(Path.Combine(repositorio.Pasta(evento), RepositorioEventos.ArquivoEvento), "{ quebrado");
        var lido = repositorio.Carregar("festa");
        Assert.Equal("Festa", lido!.Nome);
        Assert.Equal(evento.CriadoEm.Ticks.ToString(), lido.TicksNuvem);
        Assert.Null(repositorio.Carregar("nao-existe"));
    }

    [Fact]
    public void CriaOEventoComAsJanelasDaArteComoEspacosDeFoto()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta["Eventos"]);
        string arte = Desenho.Png(pasta["moldura.png"], Desenho.Arte(1200, 1800, SKColors.Gold, new SKRectI(100, 100, 1100, 800), new SKRectI(100, 900, 1100, 1600)));
        File.WriteAllBytes(pasta["lixo.png"], [0]);

        var (evento, erros) = repositorio.Criar(" Casamento ", [arte, pasta["lixo.png"]], new DateTime(2026, 6, 1));

        Assert.Equal("2026-06-01_Casamento", evento!.Id);
        Assert.Contains(erros, e => e.StartsWith("lixo.png: "));
        var criada = Assert.Single(evento.ArtesAtivas);
        Assert.Equal((FormatoArte.Vertical10x15, 2), (criada.Formato, criada.FotosPorSessao));
        Assert.Equal(new Retangulo(100, 900, 1000, 700), criada.Buracos[1]);
        Assert.True(File.Exists(repositorio.CaminhoArte(evento, criada)));
        Assert.Equal(2, repositorio.AbrirLayout(evento, criada).EspacosDeFoto);
        Assert.Equal(2, repositorio.Carregar(evento.Id)!.Artes[0].Buracos.Count);
    }

    [Fact]
    public void SalvarLayoutGravaOPngComOBuracoTransparenteEGuardaOsBuracos()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "layout", Nome = "Layout" };
        var projeto = new ProjetoLayout { Formato = FormatoArte.Polaroid, CorFundo = "#FF102030" };
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Forma, Cor = "#FFFF0000", X = 0, Y = 900, Largura = 900, Altura = 300 });
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Foto, X = 100, Y = 100, Largura = 700, Altura = 600 });
        projeto.Elementos.Add(projeto.NovoTexto("Ana 15"));

        var (arte, erros) = repositorio.SalvarLayout(evento, null, projeto, "Minha arte");

        Assert.Empty(erros);
        Assert.Equal(new Retangulo(100, 100, 700, 600), Assert.Single(arte!.Buracos));
        Assert.Equal(1, arte.FotosPorSessao);
        using var png = SKBitmap.Decode(repositorio.CaminhoArte(evento, arte));
        Assert.Equal((900, 1200), (png.Width, png.Height));
        Assert.Equal(0, png.GetPixel(450, 400).Alpha);
        Assert.Equal(new SKColor(0x10, 0x20, 0x30), png.GetPixel(20, 20));
        Assert.Equal(SKColors.Red, png.GetPixel(20, 1180));
        Assert.True(File.Exists(Path.Combine(repositorio.PastaArte(evento), "Minha arte.layout.json")));
        Assert.Single(repositorio.Carregar("layout")!.Artes);
    }

    [Fact]
    public void SalvarLayoutRecusaEspacoDeFotoForaDaArte()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "fora", Nome = "Fora" };
        var projeto = new ProjetoLayout { Formato = FormatoArte.Polaroid };
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Foto, X = 600, Y = 100, Largura = 400, Altura = 300 });

        var (arte, erros) = repositorio.SalvarLayout(evento, null, projeto, "Fora");

        Assert.Null(arte);
        Assert.Contains(erros, e => e.Contains("fora da arte"));
        Assert.Empty(Directory.GetFiles(repositorio.PastaArte(evento), "*.png"));
    }
}
