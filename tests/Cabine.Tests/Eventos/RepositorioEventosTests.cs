/*
 * Runs RepositorioEventos against temporary folders, where each event has its own folder with a
 * JSON file, a backup of the previous save, its art images and a separate counters state. The
 * tests cover saving, listing and loading with the backup fallback, and creating an event from art
 * images whose transparent windows become photo holes. They also cover saving an editor layout as
 * a PNG, duplicating an event without private data, adding and replacing arts, and the session,
 * photo and print counters.
 */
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
        // The second save moves the first copy aside as the backup, which the corrupted-file check
        // below relies on.
        repositorio.Salvar(evento);

        Assert.Equal("Festa da Ana", Assert.Single(repositorio.Listar()).Nome);
        Assert.Equal("Festa da Ana", repositorio.Carregar("festa")!.Nome);

        // O salvamento anterior ficou como .bak e socorre quando o arquivo principal estraga.
        File.WriteAllText(Path.Combine(repositorio.Pasta(evento), RepositorioEventos.ArquivoEvento), "{ quebrado");
        // The main file no longer parses, so Carregar reads the backup, which holds the name from
        // the first save.
        var lido = repositorio.Carregar("festa");
        Assert.Equal("Festa", lido!.Nome);
        // TicksNuvem, never set in the test, comes back as the creation time's ticks.
        Assert.Equal(evento.CriadoEm.Ticks.ToString(), lido.TicksNuvem);
        // An id with no folder gives null.
        Assert.Null(repositorio.Carregar("nao-existe"));
    }

    [Fact]
    public void CriaOEventoComAsJanelasDaArteComoEspacosDeFoto()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta["Eventos"]);
        // Two windows in a 1200x1800 art; lixo.png is a one-byte file that cannot be decoded.
        string arte = Desenho.Png(pasta["moldura.png"], Desenho.Arte(1200, 1800, SKColors.Gold, new SKRectI(100, 100, 1100, 800), new SKRectI(100, 900, 1100, 1600)));
        File.WriteAllBytes(pasta["lixo.png"], [0]);

        // The bad file is reported in erros and skipped, and the event is still created.
        var (evento, erros) = repositorio.Criar(" Casamento ", [arte, pasta["lixo.png"]], new DateTime(2026, 6, 1));

        // The id is the date as yyyy-MM-dd, an underscore and the trimmed name.
        Assert.Equal("2026-06-01_Casamento", evento!.Id);
        Assert.Contains(erros, e => e.StartsWith("lixo.png: "));
        var criada = Assert.Single(evento.ArtesAtivas);
        // A 1200x1800 art is classed as Vertical10x15, and its two windows give two photos per
        // session.
        Assert.Equal((FormatoArte.Vertical10x15, 2), (criada.Formato, criada.FotosPorSessao));
        // SKRectI keeps edges while Retangulo keeps size: 1100−100 = 1000 wide and 1600−900 = 700
        // high.
        Assert.Equal(new Retangulo(100, 900, 1000, 700), criada.Buracos[1]);
        Assert.True(File.Exists(repositorio.CaminhoArte(evento, criada)));
        // The layout opened from the copied art also finds two photo spaces.
        Assert.Equal(2, repositorio.AbrirLayout(evento, criada).EspacosDeFoto);
        Assert.Equal(2, repositorio.Carregar(evento.Id)!.Artes[0].Buracos.Count);
    }

    [Fact]
    public void SalvarLayoutGravaOPngComOBuracoTransparenteEGuardaOsBuracos()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "layout", Nome = "Layout" };
        // Polaroid sets the output to 900x1200, as the PNG check below shows.
        var projeto = new ProjetoLayout { Formato = FormatoArte.Polaroid, CorFundo = "#FF102030" };
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Forma, Cor = "#FFFF0000", X = 0, Y = 900, Largura = 900, Altura = 300 });
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Foto, X = 100, Y = 100, Largura = 700, Altura = 600 });
        // The text element draws into the art but adds no hole.
        projeto.Elementos.Add(projeto.NovoTexto("Ana 15"));

        var (arte, erros) = repositorio.SalvarLayout(evento, null, projeto, "Minha arte");

        Assert.Empty(erros);
        // Only the Foto element becomes a hole, and with one hole a session takes one photo.
        Assert.Equal(new Retangulo(100, 100, 700, 600), Assert.Single(arte!.Buracos));
        Assert.Equal(1, arte.FotosPorSessao);
        using var png = SKBitmap.Decode(repositorio.CaminhoArte(evento, arte));
        Assert.Equal((900, 1200), (png.Width, png.Height));
        // The hole's centre is fully transparent so the photo shows through.
        Assert.Equal(0, png.GetPixel(450, 400).Alpha);
        // Outside the elements the background colour shows, and its FF alpha gives an opaque
        // pixel.
        Assert.Equal(new SKColor(0x10, 0x20, 0x30), png.GetPixel(20, 20));
        // The red shape covers the bottom band from Y 900 to 1200.
        Assert.Equal(SKColors.Red, png.GetPixel(20, 1180));
        // The editor project is kept next to the art as the art name plus .layout.json.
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
        // X 600 plus width 400 reaches 1000, past the edge of the 900-wide Polaroid art.
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Foto, X = 600, Y = 100, Largura = 400, Altura = 300 });

        var (arte, erros) = repositorio.SalvarLayout(evento, null, projeto, "Fora");

        Assert.Null(arte);
        Assert.Contains(erros, e => e.Contains("fora da arte"));
        // No PNG is written when the layout is refused.
        Assert.Empty(Directory.GetFiles(repositorio.PastaArte(evento), "*.png"));
    }

    [Fact]
    public void DuplicaComArtesEAparenciaSemLinkSenhaOriginaisNemContadores()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta["Eventos"]);
        string moldura = Desenho.Png(pasta["moldura.png"], Desenho.Arte(400, 600, SKColors.Gold, new SKRectI(40, 40, 360, 560)));
        var origem = repositorio.Criar("Festa", [moldura], new DateTime(2020, 1, 2)).Evento!;
        origem.Config.LogoEvento = "logo.png";
        origem.Config.SenhaGaleria = "1234";
        origem.Config.LinkMarca = new LinkMarcaCliente { Codigo = "abc" };
        repositorio.Salvar(origem);
        File.WriteAllText(Path.Combine(repositorio.Pasta(origem), "logo.png"), "logo");
        // An original photo and a counted session give the copy things it must not inherit.
        File.WriteAllText(Path.Combine(repositorio.PastaOriginais(origem), "s_1.jpg"), "foto");
        var estado = new EstadoEvento();
        estado.ContarSessao(1);
        repositorio.SalvarEstado(origem, estado);

        // The name is trimmed, and the copy gets today's date in its id.
        var copia = repositorio.Duplicar(origem, " Festa 2 ")!;

        Assert.Equal(($"{DateTime.Now:yyyy-MM-dd}_Festa 2", "Festa 2", DateTime.Today), (copia.Id, copia.Nome, copia.CriadoEm.Date));
        // The copy loses the branding link and the gallery password, while the source keeps its
        // link.
        Assert.Equal((null, null, "abc"), (copia.Config.LinkMarca, copia.Config.SenhaGaleria, origem.Config.LinkMarca.Codigo));
        Assert.Equal(origem.Artes[0].Buracos, repositorio.Carregar(copia.Id)!.Artes[0].Buracos);
        Assert.True(File.Exists(repositorio.CaminhoArte(copia, copia.Artes[0])));
        // Event files such as the logo are copied with the same content.
        Assert.Equal("logo", File.ReadAllText(Path.Combine(repositorio.Pasta(copia), "logo.png")));
        // Originals and counters start empty in the copy.
        Assert.Empty(Directory.GetFiles(repositorio.PastaOriginais(copia)));
        Assert.Equal(0, repositorio.CarregarEstado(copia).TotalSessoes);
        // A second copy with the same name gets a (2) suffix on its id.
        Assert.EndsWith("_Festa 2 (2)", repositorio.Duplicar(origem, "Festa 2")!.Id);
        // A blank name gives null.
        Assert.Null(repositorio.Duplicar(origem, "  "));
    }

    [Fact]
    public void AdicionaETrocaArteMantendoOsEspacosSoQuandoFormatoETamanhoFicam()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta["Eventos"]);
        var evento = new Evento { Id = "artes", Nome = "Artes" };
        // Builds a PNG art of the given size whose windows become holes; with no windows, as for
        // opaca, there is no hole and the art is refused.
        string Arte(string nome, int largura, int altura, params SKRectI[] janelas) => Desenho.Png(pasta[nome], Desenho.Arte(largura, altura, SKColors.Navy, janelas));
        string opaca = Arte("opaca.png", 400, 600);

        var (arte, _) = repositorio.AdicionarArte(evento, Arte("vertical.png", 400, 600, new SKRectI(40, 40, 360, 280), new SKRectI(40, 320, 360, 560)));
        // The added art is saved at once and keeps its file name.
        Assert.Equal(("vertical.png", 2), (Assert.Single(repositorio.Carregar("artes")!.Artes).Arquivo, arte!.Buracos.Count));
        // An art with no windows is refused with errors, and the event keeps its single art.
        var (recusada, erros) = repositorio.AdicionarArte(evento, opaca);
        Assert.Null(recusada);
        Assert.NotEmpty(erros);
        Assert.Single(evento.Artes);

        // Mesmo formato e tamanho: os espaços e as poses ficam; o layout do editor sai.
        arte.Poses = [1, 1];
        arte.Projeto = "vertical.layout.json";
        // The new file has a single window, yet the two holes remain because format and size
        // match.
        Assert.True(repositorio.TrocarArte(evento, arte, Arte("nova.png", 400, 600, new SKRectI(40, 40, 360, 560))).Sucesso);
        // Poses [1,1] keep FotosPorSessao at one, and the editor project link is cleared.
        Assert.Equal(("nova.png", 2, 1, null), (arte.Arquivo, arte.Buracos.Count, arte.FotosPorSessao, arte.Projeto));

        // Outro formato: valem os espaços da arte nova e o ajuste recomeça.
        arte.Ajuste.Zoom = 2;
        // 600x400 is another format, so the holes come from the new art.
        Assert.True(repositorio.TrocarArte(evento, arte, Arte("deitada.png", 600, 400, new SKRectI(40, 40, 560, 360))).Sucesso);
        // The poses are emptied, and the zoom adjustment returns to its default.
        Assert.Equal((FormatoArte.Horizontal10x15, new Retangulo(40, 40, 520, 320), 0, true), (arte.Formato, Assert.Single(arte.Buracos), arte.Poses.Count, arte.Ajuste.Padrao));

        // A failed replacement leaves the saved art as it was: deitada.png, horizontal.
        Assert.False(repositorio.TrocarArte(evento, arte, opaca).Sucesso);
        var salva = Assert.Single(repositorio.Carregar("artes")!.Artes);
        Assert.Equal(("deitada.png", FormatoArte.Horizontal10x15), (salva.Arquivo, salva.Formato));
    }

    [Fact]
    public void ContadoresSomamDescontamSemFicarNegativosESobrevivemAoArquivo()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "contas" };
        var estado = repositorio.CarregarEstado(evento);
        estado.ContarSessao(3);
        estado.ContarSessao(2);
        // 3 + 2 photos over two sessions, then removing a 2-photo session, leaves one session and
        // 3 photos.
        estado.DescontarSessao(2);
        estado.ContarImpressoes(4);
        // A print failure is taken from the impressions: 4 − 1 = 3, with one failure recorded.
        estado.RegistrarFalhaImpressao(1);
        repositorio.SalvarEstado(evento, estado);

        var lido = repositorio.CarregarEstado(evento);
        // The counts survive a save and a reload from the state file.
        Assert.Equal((1, 3, 3, 1), (lido.TotalSessoes, lido.TotalFotos, lido.TotalImpressoes, lido.FalhasImpressao));
        lido.DescontarSessao(9);
        lido.DescontarSessao(9);
        lido.RegistrarFalhaImpressao(5);
        lido.ContarImpressoes(-2);
        // Sessions and photos stop at zero. Five more failures raise failures to 6 and would take
        // impressions to −2, which stops at 0, and a negative count adds nothing.
        Assert.Equal((0, 0, 0, 6), (lido.TotalSessoes, lido.TotalFotos, lido.TotalImpressoes, lido.FalhasImpressao));
    }
}
