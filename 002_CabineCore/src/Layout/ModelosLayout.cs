/*
 * Turns a template name from Lista into a ProjetoLayout. Names known to MoldurasIxtaLia are built
 * there; the others are built here from a Grade of rounded photo slots and a footer, Rodape below
 * or RodapeLateral beside, with the title over the date. Slots are added row by row, left to
 * right, with Pose 0, so the session photo order follows that order. GravarLogoIxtaLia extracts
 * the embedded logo into a resources folder once.
 */
using System.IO;

namespace Cabine.Core.Layout;

/// <summary>
/// Modelos prontos: cada nome leva a um <see cref="FormatoArte"/> e a uma página com espaços de foto e
/// textos. Os modelos IxtaLia vêm de <see cref="MoldurasIxtaLia"/>; os demais são montados aqui.
/// </summary>
public static class ModelosLayout
{
    private const string Fundo = "#FFFFFFFF";

    // Cores do título e da data.
    private const string Dourado = "#FFA9823F";
    private const string Marinho = "#FF1B2350";
    public const string ArquivoLogoIxtaLia = "logo_ixtalia.png";

    /// <summary>
    /// This is the same test Criar uses to hand the page to MoldurasIxtaLia.
    /// </summary>
    public static bool UsaLogoIxtaLia(string nome) => MoldurasIxtaLia.Existe(nome);

    public static void GravarLogoIxtaLia(string pastaRecursos)
    {
        var arquivo = Path.Combine(pastaRecursos, ArquivoLogoIxtaLia);
        // An existing file is kept as is, so repeat calls do nothing and a replaced logo is not
        // overwritten.
        if (File.Exists(arquivo))
            return;

        Directory.CreateDirectory(pastaRecursos);
        // The resource name is the Cabine.Core prefix plus the file name, and a missing resource
        // throws before File.Create, so no empty file is left behind.
        using var recurso = typeof(ModelosLayout).Assembly.GetManifestResourceStream($"Cabine.Core.{ArquivoLogoIxtaLia}")
            ?? throw new InvalidOperationException("Logo do IxtaLia não encontrado no programa.");
        using var destino = File.Create(arquivo);
        recurso.CopyTo(destino);
    }

    /// <summary>
    /// Página do modelo, com espaços de foto já posicionados conforme o modelo escolhido
    /// e o título/data por cima, em cor por modelo.
    /// </summary>
    public static ProjetoLayout Criar(string nome, string titulo = "Ana & Pedro", string data = "", string? pastaRecursos = null)
    {
        // Names absent from Lista yield the default tuple, so Formato takes the enum's default
        // value.
        var formato = Lista.FirstOrDefault(m => m.Nome == nome).Formato;
        var layout = new ProjetoLayout { Formato = formato, CorFundo = Fundo };
        var (folhaLargura, folhaAltura) = layout.Tamanho;

        // An empty date becomes today's date as day · month · year; a non-empty one is used as
        // given.
        if (data.Length == 0)
            data = DateTime.Today.ToString("dd · MM · yyyy");

        // This returns before the switch, so title and date are not passed to these pages.
        if (MoldurasIxtaLia.Existe(nome))
        {
            MoldurasIxtaLia.Montar(layout, nome, pastaRecursos);
            return layout;
        }

        switch (nome)
        {
            case "Tirinha · 3 fotos":
                // Three rows in 1360 px with two 24 px gaps give slots of 528 x 437.3; the footer
                // runs from 1400 to 1760.
                Grade(layout, colunas: 1, linhas: 3, x: 36, y: 36, largura: folhaLargura - 72, altura: 1360, espaco: 24);
                Rodape(layout, titulo, data, y: 1400, altura: folhaAltura - 1400 - 40, tamanhoTitulo: 120);
                break;
            case "Tirinha · 4 fotos":
                Grade(layout, colunas: 1, linhas: 4, x: 36, y: 36, largura: folhaLargura - 72, altura: 1450, espaco: 22);
                Rodape(layout, titulo, data, y: 1490, altura: folhaAltura - 1490 - 30, tamanhoTitulo: 96);
                break;

            case "Polaroid · 1 foto":
                layout.CorFundo = Fundo;
                Grade(layout, colunas: 1, linhas: 1, x: 50, y: 50, largura: folhaLargura - 100, altura: folhaLargura - 100, espaco: 0);
                // The square 800 x 800 slot spans 50 to 850, and the footer starts at 880 with
                // height 1200 - 900 - 10 = 290, in navy for both texts.
                Rodape(layout, titulo, data, y: folhaLargura - 20, altura: folhaAltura - folhaLargura - 10, tamanhoTitulo: 120, cor: Marinho);
                break;

            case "10x15 horizontal · 1 foto":
                Grade(layout, colunas: 1, linhas: 1, x: 50, y: 50, largura: 1220, altura: folhaAltura - 100, espaco: 0);
                // One 1220 px wide photo fills the left, and the text column is 470 px wide
                // starting at 1290.
                RodapeLateral(layout, titulo, data, x: 1290, largura: folhaLargura - 1290 - 40);
                break;
            case "10x15 horizontal · 4 fotos":
                // The 2 x 2 cells are (1300 - 24) / 2 = 638 by (1120 - 24) / 2 = 548, and the side
                // text column is 410 px wide.
                Grade(layout, colunas: 2, linhas: 2, x: 40, y: 40, largura: 1300, altura: folhaAltura - 80, espaco: 24);
                RodapeLateral(layout, titulo, data, x: 1360, largura: folhaLargura - 1360 - 30);
                break;
            case "10x15 vertical · 2 fotos":
                Grade(layout, colunas: 1, linhas: 2, x: 50, y: 50, largura: folhaLargura - 100, altura: 1440, espaco: 30);
                Rodape(layout, titulo, data, y: 1500, altura: folhaAltura - 1500 - 40, tamanhoTitulo: 130);
                break;
            case "10x15 vertical · 3 fotos":
                // The large top photo is added first, so it is pose 1 and the two below, each
                // (1100 - 30) / 2 = 535 wide, are poses 2 and 3.
                layout.Elementos.Add(Foto(50, 50, folhaLargura - 100, 820));
                Grade(layout, colunas: 2, linhas: 1, x: 50, y: 900, largura: folhaLargura - 100, altura: 560, espaco: 30);
                Rodape(layout, titulo, data, y: 1500, altura: folhaAltura - 1500 - 40, tamanhoTitulo: 130);
                break;
            // "Em branco" and any unmatched name end here with only the background and no
            // elements.
            default:
                layout.CorFundo = Fundo;
                break;
        }

        return layout;
    }

    private static ElementoLayout Foto(double x, double y, double w, double h) => new()
    {
        Tipo = TipoElemento.Foto, X = x, Y = y, Largura = w, Altura = h, Cantos = 6,
    };

    private static void Grade(ProjetoLayout p, int colunas, int linhas, double x, double y, double largura, double altura, double espaco)
    {
        // The gaps are subtracted before dividing, so the cells plus gaps fill exactly the given
        // width and height.
        var w = (largura - espaco * (colunas - 1)) / colunas;
        var h = (altura - espaco * (linhas - 1)) / linhas;
        for (var linha = 0; linha < linhas; linha++)
        {
            for (var coluna = 0; coluna < colunas; coluna++)
            {
                p.Elementos.Add(Foto(x + coluna * (w + espaco), y + linha * (h + espaco), w, h));
            }
        }
    }

    private static void Rodape(ProjetoLayout p, string titulo, string data, double y, double altura, double tamanhoTitulo, string? cor = null)
    {
        var folhaLargura = p.Tamanho.Item1;
        // The title takes 62% of the footer height and the date the rest; the date font is 32% of
        // the title rounded, so 120 gives 38.
        var alturaTitulo = altura * 0.62;
        p.Elementos.Add(new ElementoLayout
        {
            Tipo = TipoElemento.Texto,
            Texto = titulo,
            Fonte = "Gabriola",
            TamanhoFonte = tamanhoTitulo,
            Cor = cor ?? Dourado,
            X = 20, Y = y, Largura = folhaLargura - 40, Altura = alturaTitulo,
        });
        p.Elementos.Add(new ElementoLayout
        {
            Tipo = TipoElemento.Texto,
            Texto = data,
            Fonte = "Georgia",
            TamanhoFonte = Math.Round(tamanhoTitulo * 0.32),
            EspacoLetras = 4,
            Cor = cor ?? "#FF7A5C2E",
            X = 20, Y = y + alturaTitulo, Largura = folhaLargura - 40, Altura = altura - alturaTitulo,
        });
    }

    private static void RodapeLateral(ProjetoLayout p, string titulo, string data, double x, double largura)
    {
        var folhaAltura = p.Tamanho.Item2;
        p.Elementos.Add(new ElementoLayout
        {
            Tipo = TipoElemento.Texto,
            Texto = titulo.Replace(" & ", "\n&\n"),
            Fonte = "Gabriola",
            TamanhoFonte = 130,
            Cor = Dourado,
            X = x, Y = folhaAltura * 0.5 - 330, Largura = largura, Altura = 560,
        });
        p.Elementos.Add(new ElementoLayout
        {
            Tipo = TipoElemento.Texto,
            Texto = data,
            Fonte = "Georgia",
            TamanhoFonte = 34,
            EspacoLetras = 4,
            Cor = "#FF7A5C2E",
            X = x, Y = folhaAltura * 0.5 + 250, Largura = largura, Altura = 70,
        });
    }

    /// <summary>
    /// MoldurasIxtaLia entries come first, and Criar takes the first entry whose name matches.
    /// </summary>
    public static IReadOnlyList<(string Nome, FormatoArte Formato)> Lista { get; } =
    [
        .. MoldurasIxtaLia.Lista,
        ("Tirinha · 3 fotos", FormatoArte.Tirinha),
        ("Tirinha · 4 fotos", FormatoArte.Tirinha),
        ("Polaroid · 1 foto", FormatoArte.Polaroid),
        ("10x15 horizontal · 1 foto", FormatoArte.Horizontal10x15),
        ("10x15 horizontal · 4 fotos", FormatoArte.Horizontal10x15),
        ("10x15 vertical · 2 fotos", FormatoArte.Vertical10x15),
        ("10x15 vertical · 3 fotos", FormatoArte.Vertical10x15),
        ("Em branco", FormatoArte.Tirinha),
    ];

    public const string PadraoTirinha = "IxtaLia · Tirinha";
    public const string PadraoEmPe = "IxtaLia · 10x15 vertical";
    public const string PadraoDeitada = "IxtaLia · 10x15 horizontal";
}
