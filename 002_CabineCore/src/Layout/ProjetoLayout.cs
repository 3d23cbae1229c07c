/*
 * Holds a template page in sheet pixels: a format that fixes the page size, a background colour or
 * image, and an ordered list of elements. Photo slots get their session photo number through
 * PosesDe, which FotosPorSessao reads. DeArte turns a finished artwork into slots plus one
 * full-page image. The Nova/Novo methods create elements centred on the current page size, and
 * Copiar duplicates the element list so the copy can be edited on its own.
 */
namespace Cabine.Core.Layout;

/// <summary>
/// O modelo é uma página no tamanho em pixels da folha: os elementos ficam em pixels, cada foto guarda
/// sua pose e a imagem impressa é gerada só no final.
/// Tudo que aparece na página é objeto.
/// </summary>
public sealed class ProjetoLayout
{
    public const int VersaoAtual = 1;

    public int Versao { get; set; } = VersaoAtual;
    public FormatoArte Formato { get; set; }
    public string CorFundo { get; set; } = "#FFFFFFFF";
    public List<ElementoLayout> Elementos { get; set; } = [];
    /// <summary>Arquivo dentro da pasta do modelo (ex.: fundo.png).</summary>
    public string? ImagemFundo { get; set; }

    public (int Largura, int Altura) Tamanho => TamanhoArte(Formato);
    public int EspacosDeFoto => Elementos.Count(e => e.Tipo == TipoElemento.Foto);
    /// <summary>
    /// This is the highest compacted pose number, which equals the count of distinct poses, or 0
    /// with no photo slots.
    /// </summary>
    public int FotosPorSessao => Poses().DefaultIfEmpty(0).Max();

    public List<int> Poses() => PosesDe(Elementos);

    /// <summary>Poses numeradas de 1 em diante, na ordem delas — espaços com a mesma pose ficam com o mesmo número.</summary>
    public static List<int> PosesDe(IEnumerable<ElementoLayout> elementos)
    {
        var fotos = elementos.Where(e => e.Tipo == TipoElemento.Foto);
        // An explicit Pose is kept, and Pose 0 takes the slot's 1-based position among photo
        // slots, which can coincide with an explicit number.
        var poses = fotos.Select((e, i) => e.Pose > 0 ? e.Pose : i + 1).ToList();
        var ordem = poses.Distinct().OrderBy(n => n).ToList();
        // Numbers are compacted to 1..n in ascending order: poses [5, 0, 5] give raw [5, 2, 5],
        // order [2, 5] and result [2, 1, 2], while [0, 3, 0, 3] gives raw [1, 3, 3, 3] and result
        // [1, 2, 2, 2].
        return poses.Select(n => ordem.IndexOf(n) + 1).ToList();
    }

    public IEnumerable<ElementoLayout> Qrs => Elementos.Where(e => e.Tipo == TipoElemento.QrCode);

    /// <summary>
    /// Unknown formats throw instead of giving a zero-size page.
    /// </summary>
    public static (int Largura, int Altura) TamanhoArte(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => (900, 1200),
        FormatoArte.Tirinha => (600, 1800),
        FormatoArte.Horizontal10x15 => (1800, 1200),
        FormatoArte.Vertical10x15 => (1200, 1800),
        _ => throw new ArgumentOutOfRangeException(nameof(formato)),
    };

    public ProjetoLayout Copiar()
    {
        var copia = (ProjetoLayout)MemberwiseClone();
        // Elements are cloned one by one; otherwise both projects would share the same element
        // objects and editing one would change the other.
        copia.Elementos = Elementos.Select(e => e.Copiar()).ToList();
        return copia;
    }

    /// <summary>
    /// Projeto inicial a partir da arte já pronta: cada buraco vira um espaço de foto com sua
    /// pose, e a própria arte entra por cima como imagem ocupando a folha inteira.
    /// </summary>
    public static ProjetoLayout DeArte(FormatoArte formato, string arquivoArte, int larguraArte, int alturaArte, IEnumerable<Retangulo> buracos, IReadOnlyList<int>? poses = null)
    {
        var projeto = new ProjetoLayout { Formato = formato, CorFundo = "#FFFFFFFF" };
        var (larguraFolha, alturaFolha) = projeto.Tamanho;
        // Holes in art pixels are scaled to sheet pixels per axis: a 1200 x 3600 art on the 600 x
        // 1800 strip gives 0.5, so a hole at x 100 lands at 50.
        var escalaX = larguraFolha / (double)larguraArte;
        var escalaY = alturaFolha / (double)alturaArte;
        var indice = 0;
        foreach (var buraco in buracos)
        {
            // A missing or short poses list leaves Pose 0, so those slots are numbered by order.
            var pose = poses != null && indice < poses.Count ? poses[indice] : 0;
            indice++;
            projeto.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Foto,
                Pose = pose,
                X = buraco.X * escalaX,
                Y = buraco.Y * escalaY,
                Largura = buraco.Largura * escalaX,
                Altura = buraco.Altura * escalaY,
            });
        }
        // The art image is added after all the slots and covers the whole sheet.
        projeto.Elementos.Add(new ElementoLayout { Tipo = TipoElemento.Imagem, Arquivo = arquivoArte, X = 0, Y = 0, Largura = larguraFolha, Altura = alturaFolha });
        return projeto;
    }

    public ElementoLayout NovaFoto()
    {
        var (w, h) = Tamanho;
        // The new slot is 60% of the width at 4:3, so an 1800 x 1200 page gets 1080 x 810 at (360,
        // 195).
        var largura = w * 0.6;
        var altura = largura * 0.75;
        return new ElementoLayout { Tipo = TipoElemento.Foto, X = (w - largura) / 2, Y = (h - altura) / 2, Largura = largura, Altura = altura };
    }

    public ElementoLayout NovoTexto(string texto = "Seu texto")
    {
        var (w, h) = Tamanho;
        // The narrow strip gets a larger relative size: 600 px wide gives a 66 px font in a 105.6
        // px tall box.
        var tamanho = Math.Round(w * (Formato == FormatoArte.Tirinha ? 0.11 : 0.07));
        return new ElementoLayout { Tipo = TipoElemento.Texto, Texto = texto, TamanhoFonte = tamanho, X = w * 0.1, Y = (h - tamanho * 1.6) / 2, Largura = w * 0.8, Altura = tamanho * 1.6 };
    }

    /// <summary>Tamanho padrão: 25 mm a 300 dpi, no máximo 60% da largura da folha.</summary>
    public ElementoLayout NovoQr()
    {
        var (w, h) = Tamanho;
        var tamanho = Math.Round(Math.Min(25 * Formatos.Dpi / 25.4, w * 0.6));
        var titulo = Math.Round(tamanho * 0.11);
        return new ElementoLayout { Tipo = TipoElemento.QrCode, Texto = "Escaneie e baixe a sua foto", Fonte = "Segoe UI", TamanhoFonte = titulo, Cor = "#FF1B2350", X = Math.Round((w - tamanho) / 2), Y = Math.Round((h - tamanho - titulo * 1.6) / 2), Largura = tamanho, Altura = tamanho };
    }

    public ElementoLayout NovaForma() => new()
    {
        Tipo = TipoElemento.Forma,
        Cor = "#FF29B2A0",
        X = Tamanho.Largura * 0.25,
        Y = Tamanho.Altura * 0.45,
        Largura = Tamanho.Largura * 0.5,
        Altura = Tamanho.Altura * 0.1,
    };
}
