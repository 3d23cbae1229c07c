/*
 * Holds a fixed table of frame templates in their own drawing units and scales them onto the print
 * sheet of each format. Escala gives one uniform factor plus a horizontal centring offset, leaving
 * any spare height at the bottom, and AreaDoLogo stretches a free area that reaches the template's
 * base into that spare height. TodasAsMedidas turns the scaled rectangles into whole-pixel
 * measures for listing. Montar adds layout elements to a ProjetoLayout in drawing order: white
 * outline shapes, then photos, then the logo. GravarFundo paints the background PNG, and
 * ArquivoFundo names it by the template's position in the table, so table order and file names
 * must stay in step.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Os 25 modelos de moldura do layout "IxtaLia": tirinhas, 10x15 vertical e horizontal,
/// polaroid, com e sem moldura.
///
/// As FOTOS são guardadas como retângulos no desenho do gabarito e a moldura é um fundo
/// pré-pintado único por modelo. Ver <see cref="ArquivoFundo"/>.
/// </summary>
public static class MoldurasIxtaLia
{
    /// <summary>
    /// ARGB hex strings written to ProjetoLayout.CorFundo; Branco also colours the photo outline
    /// shapes.
    /// </summary>
    private const string Indigo = "#FF1B2350";
    private const string Branco = "#FFFFFFFF";

    /// <summary>Gabarito de uma moldura: medidas do desenho original e retângulos (X, Y, L, A)
    /// das fotos e da área livre, nessas mesmas medidas.</summary>
    private sealed record Gabarito(string Nome, FormatoArte Formato,
        double Largura, double Altura, // o Largura × Altura DO MODELO
        (double X, double Y, double L, double A)[] Fotos,
        (double X, double Y, double L, double A)? AreaLogo,
        // Pose de cada foto — null é "todas na pose 0".
        int[]? Poses = null,
        // Desenho sem moldura nenhuma: só as fotos sobre fundo branco.
        bool SemMoldura = false);

    /// <summary>Medidas de uma moldura na chapa do seu formato: retângulos das fotos e área livre.</summary>
    public sealed record Medidas(string Nome, FormatoArte Formato, int Largura, int Altura,
        IReadOnlyList<Retangulo> Fotos, Retangulo? AreaLivre);

    /// <summary>
    /// Todos os 25 do IxtaLia. <b>A ordem é sagrada:</b> o nome do fundo pré-pintado
    /// (<see cref="ArquivoFundo"/>) liga pela posição — trocar a ordem troca o desenho de lugar.
    /// Só é acrescentar no fim.
    /// </summary>
    private static readonly Gabarito[] Gabaritos =
    [
        new("IxtaLia · Tirinha", FormatoArte.Tirinha, 640, 1920,
            [(75, 75, 490, 490), (75, 608, 490, 490), (75, 1141, 490, 490)], (0, 1631, 640, 289)),
        new("IxtaLia · Tirinha · 4 fotos", FormatoArte.Tirinha, 640, 1920,
            [(75, 75, 490, 410), (75, 528, 490, 410), (75, 981, 490, 410), (75, 1434, 490, 410)], null),
        new("IxtaLia · 10x15 vertical", FormatoArte.Vertical10x15, 1280, 1920,
            [(96, 96, 1088, 725), (96, 864, 1088, 725)], (0, 1589, 1280, 331)),
        new("IxtaLia · 10x15 vertical · 1 foto", FormatoArte.Vertical10x15, 1280, 1920,
            [(96, 96, 1088, 1415)], (0, 1511, 1280, 409)),
        new("IxtaLia · 10x15 vertical · 3 fotos", FormatoArte.Vertical10x15, 1280, 1920,
            [(96, 96, 700, 547), (96, 686, 700, 547), (96, 1276, 700, 547)], (796, 0, 484, 1920)),
        new("IxtaLia · 10x15 horizontal", FormatoArte.Horizontal10x15, 1920, 1280,
            [(96, 96, 842, 522), (981, 96, 842, 522), (96, 661, 842, 522)], (938, 618, 982, 662)),
        new("IxtaLia · 10x15 horizontal · 4 fotos", FormatoArte.Horizontal10x15, 1920, 1280,
            [(96, 96, 842, 522), (981, 96, 842, 522), (96, 661, 842, 522), (981, 661, 842, 522)], null),
        new("IxtaLia · 10x15 horizontal · 2 fotos", FormatoArte.Horizontal10x15, 1920, 1280,
            [(96, 96, 842, 842), (981, 96, 842, 842)], (0, 938, 1920, 342)),
        new("IxtaLia · 10x15 horizontal · 1 foto à direita", FormatoArte.Horizontal10x15, 1920, 1280,
            [(544, 96, 1280, 1088)], (0, 0, 544, 1280)),
        new("IxtaLia · 10x15 horizontal · 1 foto quadrada à direita", FormatoArte.Horizontal10x15, 1920, 1280,
            [(736, 96, 1088, 1088)], (0, 0, 736, 1280)),
        new("IxtaLia · 10x15 horizontal · 1 foto à esquerda", FormatoArte.Horizontal10x15, 1920, 1280,
            [(96, 96, 1280, 1088)], (1376, 0, 544, 1280)),
        new("IxtaLia · 10x15 horizontal · 1 foto quadrada à esquerda", FormatoArte.Horizontal10x15, 1920, 1280,
            [(96, 96, 1088, 1088)], (1184, 0, 736, 1280)),
        new("IxtaLia · Polaroid", FormatoArte.Polaroid, 1280, 1600,
            [(128, 128, 1024, 1024)], (0, 1152, 1280, 448)),
        new("IxtaLia · Tirinha · 2 fotos", FormatoArte.Tirinha, 600, 1800,
            [(70, 70, 460, 690), (70, 800, 460, 690)], (0, 1490, 600, 310)),
        new("IxtaLia · Tirinha · 3 fotos sem moldura", FormatoArte.Tirinha, 600, 1800,
            [(0, 0, 600, 600), (0, 600, 600, 600), (0, 1200, 600, 600)], null, null, true),
        new("IxtaLia · 10x15 vertical · 4 fotos", FormatoArte.Vertical10x15, 1200, 1800,
            [(90, 90, 489, 652), (621, 90, 489, 652), (90, 782, 489, 652), (621, 782, 489, 652)],
            (0, 1434, 1200, 366)),
        new("IxtaLia · 10x15 vertical · 1 grande + 2", FormatoArte.Vertical10x15, 1200, 1800,
            [(90, 90, 1020, 765), (90, 895, 489, 652), (621, 895, 489, 652)], (0, 1547, 1200, 253)),
        new("IxtaLia · 10x15 vertical · 1 foto em 2 cópias", FormatoArte.Vertical10x15, 1200, 1800,
            [(90, 90, 1020, 680), (90, 810, 1020, 680)], (0, 1490, 1200, 310), new[] { 1, 1 }),
        new("IxtaLia · 10x15 vertical · sem moldura", FormatoArte.Vertical10x15, 1200, 1800,
            [(0, 0, 1200, 1800)], null, null, true),
        new("IxtaLia · 10x15 vertical · 4 fotos sem moldura", FormatoArte.Vertical10x15, 1200, 1800,
            [(0, 0, 600, 900), (600, 0, 600, 900), (0, 900, 600, 900), (600, 900, 600, 900)], null, null, true),
        new("IxtaLia · 10x15 vertical · 1 foto em 4 cópias sem moldura", FormatoArte.Vertical10x15, 1200, 1800,
            [(0, 0, 600, 900), (600, 0, 600, 900), (0, 900, 600, 900), (600, 900, 600, 900)], null,
            [1, 1, 1, 1], true),
        new("IxtaLia · 10x15 horizontal · 1 grande + 2", FormatoArte.Horizontal10x15, 1800, 1200,
            [(606, 90, 1104, 621), (606, 751, 531, 354), (1179, 751, 531, 354)], (0, 0, 606, 1200)),
        new("IxtaLia · 10x15 horizontal · 1 foto em 4 cópias", FormatoArte.Horizontal10x15, 1800, 1200,
            [(90, 90, 652, 489), (782, 90, 652, 489), (90, 619, 652, 489), (782, 619, 652, 489)],
            (1434, 0, 366, 1200), [1, 1, 1, 1]),
        new("IxtaLia · 10x15 horizontal · sem moldura", FormatoArte.Horizontal10x15, 1800, 1200,
            [(0, 0, 1800, 1200)], null, null, true),
        new("IxtaLia · 10x15 horizontal · 2 fotos sem moldura", FormatoArte.Horizontal10x15, 1800, 1200,
            [(0, 0, 900, 1200), (900, 0, 900, 1200)], null, null, true),
    ];

    /// <summary>Catálogo: nome + formato de cada moldura, na ordem dos gabaritos.</summary>
    public static IEnumerable<(string Rotulo, FormatoArte Formato)> Lista =>
        Gabaritos.Select(g => (g.Nome, g.Formato));

    /// <summary>Existe moldura com este nome no catálogo? Protege a reabertura de projeto gravado
    /// com modelo desconhecido antes de chamar <see cref="Montar"/>.</summary>
    public static bool Existe(string nome) => Gabaritos.Any(g => g.Nome == nome);

    /// <summary>Nome exibido no app: o nome descritivo de <see cref="GabaritosPdf.NomeDescritivo"/>
    /// para uma moldura do catálogo; qualquer outro nome volta como veio.</summary>
    public static string NomeNoApp(string nome)
    {
        // Builds the measures of every template just to find one by name, so the descriptive name
        // is derived from the same scaled rectangles the catalogue shows.
        var m = TodasAsMedidas().FirstOrDefault(m => m.Nome == nome);
        return m is null ? nome : GabaritosPdf.NomeDescritivo(m);
    }

    /// <summary>As medidas de todas as molduras, na chapa do formato de cada uma, com o nome que
    /// têm no catálogo.</summary>
    public static IEnumerable<Medidas> TodasAsMedidas()
    {
        foreach (var g in Gabaritos)
        {
            // The sheet size comes from the format, not from the template, so templates drawn at
            // another size, such as the 600×1800 strips, are scaled to the format's sheet.
            var (L, A) = ProjetoLayout.TamanhoArte(g.Formato);
            var (s, ox, oy) = Escala(g, L, A);
            // Photo Y is only scaled, never shifted by oy, so any spare height collects below the
            // layout, the same placement Montar uses.
            var fotos = g.Fotos
                .Select(f => new Retangulo(
                    (int)Math.Round(ox + f.X * s), (int)Math.Round(f.Y * s),
                    (int)Math.Round(f.L * s), (int)Math.Round(f.A * s)))
                .ToList();
            // AreaDoLogo has already scaled and stretched the area, so only rounding to whole
            // pixels remains here.
            var area = AreaDoLogo(g, L, A);
            var areaLivre = area is { } r
                ? new Retangulo((int)Math.Round(r.X), (int)Math.Round(r.Y),
                    (int)Math.Round(r.L), (int)Math.Round(r.A))
                : (Retangulo?)null;
            yield return new Medidas(g.Nome, g.Formato, L, A, fotos, areaLivre);
        }
    }

    /// <summary>A moldura com este nome é um modelo sem moldura?</summary>
    public static bool SemMoldura(string nome) => Gabaritos.Any(g => g.Nome == nome && g.SemMoldura);

    /// <summary>
    /// Nome do fundo pré-pintado desta moldura, numerado pela posição do gabarito (01, 02, …).
    /// </summary>
    public static string ArquivoFundo(string nome)
    {
        // An unknown name gives index -1, so the number becomes 00. A known name gives its
        // position plus one, padded to two digits: the first template maps to 01 and the
        // twenty-fifth to 25.
        var i = Array.FindIndex(Gabaritos, g => g.Nome == nome);
        return $"fundo_ixtalia_v5_{i + 1:00}.png";
    }

    private static (double S, double OX, double OY) Escala(Gabarito g, int L, int A)
    {
        // The smaller ratio keeps the whole template on the sheet. For example, a 1280×1600
        // template on a 1200×1800 sheet gives s = min(0.9375, 1.125) = 0.9375.
        var s = Math.Min(L / g.Largura, A / g.Altura);
        // Continuing that example, ox = (1200 − 1200) / 2 = 0 and oy = 1800 − 1500 = 300, the
        // spare height left below the scaled template.
        return (s, (L - g.Largura * s) / 2, A - g.Altura * s);
    }

    /// <summary>A área do logo na escala atual. Uma área que chega à base do gabarito se estende
    /// até a base da chapa.</summary>
    private static (double X, double Y, double L, double A)? AreaDoLogo(Gabarito g, int L, int A)
    {
        // Templates with no free area, including every frameless one, get no logo and no stretch.
        if (g.AreaLogo is not { } a) return null;
        var (s, ox, oy) = Escala(g, L, A);
        var y = a.Y * s;
        var h = a.A * s;
        // The one-unit tolerance treats an area ending at Altura − 1 as reaching the base. In the
        // Polaroid template, 1152 + 448 = 1600, so its free area also takes the spare oy pixels.
        if (a.Y + a.A >= g.Altura - 1) h += oy; // chega até a base: desce junto
        return (ox + a.X * s, y, a.L * s, h);
    }

    /// <summary>
    /// Monta a moldura no projeto: fundo índigo (e, com pasta de recursos, o fundo pré-pintado
    /// e o logo gravados nela), o contorno branco de cada foto, as fotos e o logo centralizado
    /// na área livre. Um modelo sem moldura recebe só as fotos sobre fundo branco.
    /// </summary>
    public static void Montar(ProjetoLayout p, string nome, string? pastaRecursos)
    {
        // First throws for a name not in the table, which is why callers check Existe before
        // reopening a saved project.
        var g = Gabaritos.First(x => x.Nome == nome);
        var (curL, curA) = p.Tamanho;
        var (s, ox, oy) = Escala(g, curL, curA);
        // Frameless templates get a white background, no outlines, no background image and no
        // logo, and return early, so GravarFundo is never called for them.
        if (g.SemMoldura)
        {
            p.CorFundo = Branco;
            for (var i = 0; i < g.Fotos.Length; i++)
            {
                var (x, y, l, a) = g.Fotos[i];
                // With no pose table every photo uses pose 0. When Poses is given, it needs one
                // entry per photo, as the copy templates have.
                p.Elementos.Add(new ElementoLayout
                {
                    Tipo = TipoElemento.Foto, Pose = g.Poses?[i] ?? 0,
                    X = ox + x * s, Y = y * s, Largura = l * s, Altura = a * s,
                });
            }
            return;
        }
        p.CorFundo = Indigo;

        // O fundo (degradê + sombras, SEM fotos) vira um PNG na pasta de recursos, gravado uma
        // vez só, junto com o logo.
        if (pastaRecursos is not null)
        {
            // Writes the background and logo files before ImagemFundo points at the background's
            // name. Without a resource folder, the project keeps only the indigo colour.
            GravarFundo(pastaRecursos, g);
            ModelosLayout.GravarLogoIxtaLia(pastaRecursos);
            p.ImagemFundo = ArquivoFundo(g.Nome);
        }

        // The border is computed from the real sheet size, not the template size, so every
        // template gets the same thickness on the same sheet.
        var borda = Borda(curL, curA);
        // As "Formas" vão antes das fotos: pintam o contorno branco de cada foto, por baixo dela.
        foreach (var (x, y, l, a) in g.Fotos)
        {
            // Each shape grows by borda on every side. With borda 8, a 1020×680 photo gets a
            // 1036×696 white shape starting 8 px up and left, showing as an 8 px rim once the
            // photo is drawn over it.
            p.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Forma, Cor = Branco,
                X = ox + x * s - borda, Y = y * s - borda,
                Largura = l * s + 2 * borda, Altura = a * s + 2 * borda,
            });
        }

        for (var i = 0; i < g.Fotos.Length; i++)
        {
            var (x, y, l, a) = g.Fotos[i];
            p.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Foto, Pose = g.Poses?[i] ?? 0,
                X = ox + x * s, Y = y * s, Largura = l * s, Altura = a * s,
            });
        }

        // The stretched free area is used, so a logo at the base is centred in the full strip down
        // to the sheet's edge.
        if (AreaDoLogo(g, curL, curA) is { } ar)
        {
            // Logo centralizado na área livre, na proporção do arquivo, limitado pela largura e
            // pela altura da área.
            var w = Math.Min(Math.Min(ar.L * 0.78, 900.0), ar.A * 0.5 * 5.882352941176471);
            // The height follows the logo file's proportion. In that example, h = 900 /
            // 5.882352941176471 = 153.
            var h = w / 5.882352941176471;
            p.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Imagem, Arquivo = "logo_ixtalia.png",
                X = ar.X + (ar.L - w) / 2, Y = ar.Y + (ar.A - h) / 2, Largura = w, Altura = h,
            });
        }
    }

    /// <summary>
    /// Uma só espessura de borda para todos os modelos: 0,7% do lado menor da chapa, no mínimo 6 px.
    /// </summary>
    private static double Borda(int L, int A) =>
        Math.Max(6, Math.Round(Math.Min(L, A) * 0.007));

    /// <summary>
    /// Pinta degradê + sombras SEM fotos nem logo e grava como PNG na pasta de recursos. Só grava
    /// se o arquivo ainda não existe.
    /// </summary>
    private static void GravarFundo(string pastaRecursos, Gabarito g)
    {
        var arquivo = Path.Combine(pastaRecursos, ArquivoFundo(g.Nome));
        // An existing file is never rewritten, so each template's background is painted once per
        // resource folder.
        if (File.Exists(arquivo)) return;
        Directory.CreateDirectory(pastaRecursos);

        // Paints at the format's full sheet size, matching the sheet that Montar scales to, so the
        // PNG lines up with the outlines.
        var (L, A) = ProjetoLayout.TamanhoArte(g.Formato);
        // O degradê corre na direção do centro da área do logo. Sem área de logo, esse centro
        // fica em (0,75; 0,75) da chapa.
        var (cx, cy) = (0.75, 0.75);
        // The logo centre is taken as a fraction of the sheet. For a Polaroid template on a sheet
        // of the same size, the area's centre (640, 1376) gives cx = 0.5 and cy = 0.86.
        if (AreaDoLogo(g, L, A) is { } ar) { cx = (ar.X + ar.L / 2) / L; cy = (ar.Y + ar.A / 2) / A; }
        var (mux, muy) = (1 - cx, 1 - cy);
        // The gradient runs from the mirrored point (1 − cx, 1 − cy) toward the centre. A centre
        // near the middle on one axis is pushed 0.35 apart on that axis. In the Polaroid case, cx
        // becomes 0.85 and mux 0.15, and a centre at exactly (0.5, 0.5) never yields a zero-length
        // direction.
        if (Math.Abs(cx - 0.5) < 0.12) { mux -= 0.35; cx += 0.35; }
        else if (Math.Abs(cy - 0.5) < 0.12) { muy -= 0.35; cy += 0.35; }
        // Continuing, dx = 0.7 × 1280 = 896 and dy = 0.72 × 1600 = 1152, which are then normalised
        // to a unit direction.
        var (dx, dy) = ((cx - mux) * L, (cy - muy) * A);
        var dn = Math.Sqrt(dx * dx + dy * dy);
        (dx, dy) = (dx / dn, dy / dn);
        // Projecting the four corners onto the direction gives the lowest and highest values along
        // it. The end points p0 and p1 placed at those values make the three-stop gradient span
        // the whole sheet corner to corner, with no clamped band.
        var ps = new[] { (0.0, 0.0), (L, 0.0), (0.0, A), (L, A) }.Select(c => c.Item1 * dx + c.Item2 * dy).ToArray();
        var (menor, maior) = (ps.Min(), ps.Max());
        var (p0, p1) = (new SKPoint((float)(dx * menor), (float)(dy * menor)), new SKPoint((float)(dx * maior), (float)(dy * maior)));

        // Premultiplied RGBA at the sheet size, encoded to PNG after the canvas is disposed.
        using var bmp = new SKBitmap(new SKImageInfo(L, A, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bmp))
        {
            using var fundo = new SKPaint
            {
                Shader = SKShader.CreateLinearGradient(p0, p1,
                    [SKColor.Parse("#29B2A0"), SKColor.Parse("#7F5AD9"), SKColor.Parse("#1B2350")],
                    [0f, 0.45f, 1f], SKShaderTileMode.Clamp),
            };
            canvas.DrawRect(0, 0, L, A, fundo);
            var (s, ox, oy) = Escala(g, L, A);
            var borda = (float)Borda(L, A);
            // Blur scales with the shorter side, 1.2% of it, so the shadows look alike on every
            // format.
            var blur = Math.Min(L, A) * 0.012f;
            using var sombra = new SKPaint
            {
                IsAntialias = true, Color = new SKColor(8, 10, 30, 150),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur),
            };
            foreach (var (x, y, l, a) in g.Fotos)
            {
                // Each shadow has the same size as the white outline rectangle, shifted right by
                // 30% of the blur and down by the full blur, so it shows below and to the right of
                // the frame.
                var r = SKRect.Create((float)(ox + x * s) - borda + blur * 0.3f,
                    (float)(y * s) - borda + blur, (float)(l * s) + 2 * borda, (float)(a * s) + 2 * borda);
                canvas.DrawRect(r, sombra);
            }
        }
        // The PNG bytes come from Imagens.ParaPng and are written under the name ArquivoFundo
        // gives for this template.
        File.WriteAllBytes(arquivo, Imagens.ParaPng(bmp));
    }
}
