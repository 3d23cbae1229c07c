/*
 * Builds sizing material for frame artwork from the measurements that
 * MoldurasIxtaLia.TodasAsMedidas supplies: a multi-page PDF and a ZIP of PNG images. Gerar
 * opens a PDF document and calls Pagina once per measurement. Each page draws the art rectangle at
 * true print scale, with 300 pixels per inch mapped onto 72 points per inch, along with the photo
 * boxes, dimension lines and two text columns, all through the helpers Escrever, Centralizado and
 * Cota. GerarZip writes one mask PNG per measurement, one blank sheet per format in FormatosDoZip,
 * the PDF when no format filter is given, and a readme. It leaves the caller's stream open.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Monta os gabaritos das molduras, usados por quem faz a arte no Canva, no Photoshop ou similar.
/// </summary>
/// <remarks>
/// A única regra é a medida de fora do papel. Por dentro, a arte pode ter o número de fotos, o formato e
/// a disposição que o usuário quiser; o modelo entregue é o modo de evitar erro, não uma imposição.
/// </remarks>
public static class GabaritosPdf
{
    // 10x15 cm = 283,5 x 425,2 pontos (a cada 72 pontos por polegada, são 2,54 cm).
    private const float PontosPorPixel = 72f / Formatos.Dpi;

    /// <summary>
    /// Formats centimetre values with a decimal comma, so 15.24 shows as 15,2 in every label and
    /// file name that Cm produces.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Shared page colors: Indigo for titles, dimension lines and the tinted logo, Texto for body
    /// text, Turquesa for the footer, and Cinza for the art area in both the PDF figures and the
    /// PNG masks.
    /// </summary>
    private static readonly SKColor Indigo = SKColor.Parse("#1B2350");
    private static readonly SKColor Turquesa = SKColor.Parse("#137F6F");
    private static readonly SKColor Texto = SKColor.Parse("#3D4560");
    private static readonly SKColor Cinza = SKColor.Parse("#7A7A7A");

    /// <summary>
    /// Width in points of the gradient ring that IdentidadeDaFolha paints around every page;
    /// LogoNoCanto also uses it to keep the logo inside that ring.
    /// </summary>
    private const float Borda = 9f;
    /// <summary>
    /// Height in points of the gradient band across the top of each page; the first text baseline,
    /// at 64 points, sits below it.
    /// </summary>
    private const float Faixa = 24f;

    /// <summary>Os modelos que entregam mais de um papel no mesmo download, cada um na sua pasta.</summary>
    public static readonly FormatoArte[] FormatosDoZip =
    [
        FormatoArte.Tirinha,
        FormatoArte.Polaroid,
        FormatoArte.Vertical10x15,
        FormatoArte.Horizontal10x15,
    ];

    /// <summary>
    /// O nome que aparece ao lado da figura do gabarito, que deixa claro que o número de fotos é do modelo
    /// de exemplo e que, por dentro, o papel se monta como o usuário quiser.
    /// </summary>
    public static string NomeDescritivo(MoldurasIxtaLia.Medidas m)
    {
        // Strips the fixed prefix and the format's own name from the model name, then trims
        // leftover spaces and middle dots, leaving only the part that tells this model apart.
        var como = m.Nome.Replace("IxtaLia · ", "").Replace(Formatos.Nome(m.Formato), "").Trim(' ', '·');
        var fotos = $"{m.Fotos.Count} {(m.Fotos.Count == 1 ? "foto" : "fotos")}";

        // When nothing distinguishing is left, the photo count is used instead, so a name made
        // only of prefix and format ends as the format name followed by "3 fotos".
        if (como.Length == 0) como = fotos;

        return Formatos.Nome(m.Formato) + " · " + como;
    }

    /// <summary>Como o papel da moldura sai e se corta, contado em pé.</summary>
    private static string[] ComoSai(FormatoArte formato) => formato switch
    {
        FormatoArte.Tirinha =>
        [
            "Sai na folha 10x15 vertical, com 2 tirinhas iguais lado a lado (o corte separa).",
        ],

        FormatoArte.Polaroid =>
        [
            "Sai na folha 10x15 horizontal, com 2 polaroids lado a lado (o corte separa).",
            "Serve também para o modelo \"Polaroid · 2 fotos diferentes\" (cada polaroid sai com uma pose).",
        ],

        FormatoArte.Vertical10x15 => ["Ocupa a folha 10x15 vertical inteira."],
        _ => ["Ocupa a folha 10x15 horizontal inteira."],
    };

    /// <summary>
    /// Writes every measurement as a page of a PDF into destino; the caller supplies the stream,
    /// and GerarZip passes a MemoryStream here.
    /// </summary>
    public static void Gerar(Stream destino)
    {
        // RasterDpi 300 matches the art resolution, so any content the PDF backend has to
        // rasterize comes out at print density.
        using var documento = SKDocument.CreatePdf(destino, new SKDocumentPdfMetadata
        {
            Title = "IxtaLia - gabaritos das molduras",
            Creator = "IxtaLia",
            RasterDpi = Formatos.Dpi,
        });

        // If the named font family cannot be found the lookup may give null, and the default
        // typeface is then used for regular and bold text alike.
        using var fonte = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default;
        using var negrito = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;

        // Um gabarito por página, cada um na sua própria orientação: o jeito mais simples de
        // garantir que, impresso em tamanho real, bate com a medida do arquivo.
        var medidas = MoldurasIxtaLia.TodasAsMedidas().ToList();
        // Page numbers are 1-based and the total goes into every footer, as in "página 3 de N".
        for (var i = 0; i < medidas.Count; i++) Pagina(documento, medidas[i], i + 1, medidas.Count, fonte, negrito);

        // Close finishes the PDF, so the stream holds a complete file when Gerar returns; GerarZip
        // relies on this before it rewinds and copies that stream.
        documento.Close();
    }

    /// <summary>
    /// Draws one A4 page in the art's orientation and lays text out from the top down, feeding each
    /// returned baseline into the next call.
    /// </summary>
    private static void Pagina(SKDocument documento, MoldurasIxtaLia.Medidas m, int numero, int total,
        SKTypeface fonte, SKTypeface negrito)
    {
        // Only art wider than tall goes landscape; square art stays portrait.
        var paisagem = m.Largura > m.Altura;
        // 595 x 842 points is A4, turned on its side for landscape.
        var pw = paisagem ? 842f : 595f;
        var ph = paisagem ? 595f : 842f;

        // Everything below draws on this page's canvas until EndPage at the end of the method.
        var c = documento.BeginPage(pw, ph);

        IdentidadeDaFolha(c, pw, ph);

        // Running baseline: each Escrever call returns the next one, so inserting a line pushes
        // everything below it down.
        var y = 46f;

        // O nome descreve o TAMANHO e o nº de fotos de EXEMPLO. O que definiu o gabarito é o papel:
        // tudo por dentro é como o usuário quiser montar (outro nº de fotos, outro desenho).
        var titulo = "Gabarito · " + NomeDescritivo(m);
        // Titles over 44 characters on a portrait page drop from 18 to 14 points to fit the
        // narrower width; landscape always uses 18.
        var tamanhoTitulo = titulo.Length > 44 && !paisagem ? 14f : 18f;
        y = Escrever(c, titulo, 40f, y + 18f, tamanhoTitulo, negrito, Indigo);
        // Cm converts pixels to centimetres at 300 dpi: 1200 px is 1200 / 300 × 2.54 = 10.16 cm,
        // printed as 10,2.
        y = Escrever(c, $"Arte: {m.Largura} x {m.Altura} px a 300 dpi  =  {Cm(m.Largura)} x {Cm(m.Altura)} cm  ·  " +
                        $"{Formatos.Nome(m.Formato)}  ·  {m.Fotos.Count} {(m.Fotos.Count == 1 ? "foto" : "fotos")}",
            40f, y + 8f, 10.5f, fonte, Texto);
        // One line per printing note for the format, each placed 2 points below the previous
        // line's spacing.
        foreach (var linha in ComoSai(m.Formato))
            y = Escrever(c, linha, 40f, y + 2f, 10.5f, fonte, Texto);

        // A arte inteira, em escala do papel.
        var largPt = m.Largura * PontosPorPixel;
        // At 72 / 300 = 0.24 points per pixel, art of 1200 x 1800 px becomes 288 x 432 points,
        // which is 4 x 6 inches when printed at 100%.
        var altPt = m.Altura * PontosPorPixel;
        // A left edge at 74 points leaves room for the vertical dimension line drawn 14 points to
        // the left of the figure.
        var x = 74f;
        // The 30-point gap under the last text line makes room for the horizontal dimension line
        // drawn 12 points above the figure.
        var topo = y + 30f;

        // The gray rectangle is the whole art; the free area and the photo boxes are drawn over
        // it.
        using (var arte = new SKPaint { Color = Cinza, IsAntialias = true })
            c.DrawRect(x, topo, largPt, altPt, arte);

        // Only measurements that define a free area get the dashed box; otherwise this step is
        // skipped.
        if (m.AreaLivre is { } livre)
        {
            using var caixa = new SKPaint
            {
                Color = SKColors.White.WithAlpha(200),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0.8f,
                PathEffect = SKPathEffect.CreateDash([4, 3], 0f),
            };
            // Inset 4 points on every side, hence the 8 taken from width and height, so the dashes
            // sit inside the area instead of on its edge.
            var area = SKRect.Create(
                x + livre.X * PontosPorPixel + 4, topo + livre.Y * PontosPorPixel + 4,
                livre.Largura * PontosPorPixel - 8, livre.Altura * PontosPorPixel - 8);
            c.DrawRect(area, caixa);
            // The label baseline sits 3 points below the box centre, which roughly centres the
            // small text vertically.
            Centralizado(c, "área livre (logo / textos)", area.MidX, area.MidY + 3f, 7.5f,
                fonte, SKColors.White);
        }

        for (var i = 0; i < m.Fotos.Count; i++)
        {
            var f = m.Fotos[i];
            // Photo positions are art pixels counted from the art's top-left corner, so they map
            // onto the page with the same scale and offset as the gray rectangle.
            var r = SKRect.Create(x + f.X * PontosPorPixel, topo + f.Y * PontosPorPixel,
                                  f.Largura * PontosPorPixel, f.Altura * PontosPorPixel);

            using (var branco = new SKPaint { Color = SKColors.White, IsAntialias = true })
                c.DrawRect(r, branco);

            // Label size follows the box width, kept between 6 and 11 points. A 600 px photo is
            // 144 points wide, and 144 / 9 = 16 is clamped to 11. A 150 px photo gives 4, which is
            // raised to 6.
            var corpo = Math.Clamp(r.Width / 9f, 6f, 11f);

            // Three labels are stacked around the box centre, with the number above and the sizes
            // in cm and in px below; every offset scales with the same size, so the lines stay
            // apart at any box size.
            Centralizado(c, $"Foto {i + 1}", r.MidX, r.MidY - corpo * 0.6f, corpo + 1.5f, negrito, Indigo);
            Centralizado(c, Cm(f.Largura) + " x " + Cm(f.Altura) + " cm", r.MidX, r.MidY + corpo * 0.7f, corpo, fonte, Texto);
            Centralizado(c, $"{f.Largura} x {f.Altura} px", r.MidX, r.MidY + corpo * 1.9f, corpo * 0.9f, fonte, Texto);
        }

        // Width dimension, 12 points above the figure and spanning its full width.
        Cota(c, x, topo - 12f, x + largPt, topo - 12f, $"{Cm(m.Largura)} cm  ({m.Largura} px)", fonte, horizontal: true);
        // Height dimension, 14 points left of the figure and spanning its full height.
        Cota(c, x - 14f, topo, x - 14f, topo + altPt, $"{Cm(m.Altura)} cm  ({m.Altura} px)", fonte, horizontal: false);

        // Por dentro o usuário monta como quiser: as posições das fotos do modelo de exemplo entram
        // como referência, ao lado da figura quando há folga na página; sem folga, descem para baixo dela.
        var folga = pw - 40f - (x + largPt + 28f);
        // The space left between the figure plus a 28-point gap and a 40-point right margin
        // decides the layout. Landscape art 1800 px wide is 432 points, leaving 842 − 40 − 534 =
        // 268, enough to place the text beside it. Portrait art 1200 px wide leaves 595 − 40 − 390
        // = 165, so the lists go below.
        var aoLado = folga >= 230f;
        var px = aoLado ? x + largPt + 28f : 40f;
        var py = aoLado ? topo : topo + altPt + 22f;

        // py tracks this text column the same way y tracked the header.
        py = Escrever(c, "Posição das fotos", px, py + 10f, 10.5f, negrito, Indigo);
        py = Escrever(c, "(a partir do canto de cima à esquerda da arte)", px, py, 8.5f, fonte, Texto);

        // Two lines per photo, giving its position and size in pixels from the art's top-left
        // corner; the second line is indented 10 points.
        for (var i = 0; i < m.Fotos.Count; i++)
        {
            var f = m.Fotos[i];
            py = Escrever(c, $"Foto {i + 1}:  X {f.X} px · Y {f.Y} px", px, py + 5f, 9.5f, negrito, Texto);
            py = Escrever(c, $"{f.Largura} x {f.Altura} px  ({Cm(f.Largura)} x {Cm(f.Altura)} cm)",
                px + 10f, py, 9.5f, fonte, Texto);
        }

        // Beside the figure, the steps continue under the photo list. Below it, they start a
        // second column at the page's horizontal middle, 297.5 points on portrait A4, level with
        // the photo list.
        if (aoLado) py += 8f;
        else { px = 40f + (pw - 80f) / 2f; py = topo + altPt + 22f; }

        py = Escrever(c, "Como montar a arte", px, py + 10f, 10.5f, negrito, Indigo);
        // The first step repeats the art's pixel size, so the printed page alone is enough to set
        // up a new file.
        foreach (var passo in new[]
        {
            $"1. Arquivo de {m.Largura} x {m.Altura} px, 300 dpi, RGB.",
            "2. Deixe as áreas das fotos transparentes.",
            "3. Exporte em PNG (com transparência).",
            "4. No IxtaLia, na aba Modelos, adicione",
            "    o PNG como modelo do cliente.",
        })
            py = Escrever(c, passo, px, py + 3f, 9.5f, fonte, Texto);

        // The footer baseline sits 30 points above the bottom edge, inside the border ring.
        Escrever(c, $"Para conferir as medidas, imprima em tamanho real (100%, sem \"ajustar à página\"). " +
                    $"  ·   IxtaLia   ·   página {numero} de {total}",
            40f, ph - 40f + 10f, 8.5f, fonte, Turquesa);

        // The logo goes at the top right, just under the top band.
        LogoNoCanto(c, pw);

        // EndPage closes this page; Gerar's loop opens the next one with BeginPage.
        documento.EndPage();
    }

    /// <summary>
    /// O nome do arquivo do pacote de gabaritos. Sem filtro, o de sempre; com um formato, aponta para
    /// o pacote daquele modelo.
    /// </summary>
    public static string NomeZip(FormatoArte? formato) =>
        formato is { } f ? $"IxtaLia - mascaras {Formatos.Nome(f)}.zip"
                         : "IxtaLia - gabaritos dos modelos.zip";

    /// <summary>
    /// so narrows both the masks and the blank sheets to one format and also leaves out the PDF;
    /// null includes everything.
    /// </summary>
    public static void GerarZip(Stream destino, FormatoArte? so = null)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed at the end of
        // the method, which is when the ZIP's central directory gets written.
        using var zip = new ZipArchive(destino, ZipArchiveMode.Create, leaveOpen: true);

        // Keeps every measurement when so is null; otherwise keeps only those of that format.
        foreach (var m in MoldurasIxtaLia.TodasAsMedidas().Where(x => so is not { } s || x.Formato == s))
        {
            var pasta = Formatos.Nome(m.Formato);
            // Entries are grouped into one folder per format, middle dots become dashes, and the
            // pixel size is part of the file name, e.g. "(1200x1800 px, 300 dpi).png".
            var nome = $"{pasta}/{NomeDescritivo(m).Replace(" · ", " - ")} ({m.Largura}x{m.Altura} px, 300 dpi).png";

            // The entry stream and the bitmap are disposed at the end of each iteration, so only
            // one mask is held in memory at a time.
            using var entrada = zip.CreateEntry(nome, CompressionLevel.Optimal).Open();
            using var gabarito = new SKBitmap(new SKImageInfo(m.Largura, m.Altura, SKColorType.Rgba8888, SKAlphaType.Premul));
            // The canvas block closes before encoding, so all drawing is finished when the bitmap
            // is read.
            using (var c = new SKCanvas(gabarito))
            {
                // Gray marks the art and white the photo areas, at one pixel per art pixel with no
                // scaling; these are the same rectangles the PDF draws scaled down.
                c.Clear(Cinza);
                using var branco = new SKPaint { Color = SKColors.White };
                foreach (var f in m.Fotos)
                    c.DrawRect(f.X, f.Y, f.Largura, f.Altura, branco);
            }
            var png = Imagens.ParaPng(gabarito);
            entrada.Write(png, 0, png.Length);
        }

        // O recorte livre: o papel da moldura inteiro, na medida certa e vazio, para quem quer começar
        // de uma folha em branco no Canva, no Photoshop ou no GIMP e montar o papel do jeito que quiser.
        // O que NÃO muda é a medida da folha.
        foreach (var formato in FormatosDoZip.Where(x => so is not { } s || x == s))
        {
            // Blank sheets cover every format in FormatosDoZip, narrowed by the same filter; their
            // size comes from ProjetoLayout.TamanhoArte, not from a measurement.
            var (largura, altura) = ProjetoLayout.TamanhoArte(formato);
            var nome = $"Papeis vazios (recorte livre)/{Formatos.Nome(formato)} ({largura}x{altura} px, 300 dpi).png";

            using var entrada = zip.CreateEntry(nome, CompressionLevel.Optimal).Open();
            using var papel = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var c = new SKCanvas(papel))
            {
                c.Clear(SKColors.White);
                // A 6-pixel stroke centred on a rectangle inset 3 pixels covers exactly the outer
                // 6 pixels of the sheet, so the outline reaches the edges without being clipped.
                using (var traco = new SKPaint { Color = SKColor.Parse("#8A90B8"), Style = SKPaintStyle.Stroke, StrokeWidth = 6f })
                    c.DrawRect(3, 3, largura - 6, altura - 6, traco);

                // The text scales with the sheet and is never below 22 pixels: a sheet 1200 px
                // wide gives 1200 / 26 ≈ 46.
                using var fonte = new SKFont(SKTypeface.Default, Math.Max(22f, largura / 26f), 1f, 0f);
                using var cor = new SKPaint { Color = SKColor.Parse("#9AA0BC"), IsAntialias = true };
                c.DrawText($"{Formatos.Nome(formato)} - {Cm(largura)} x {Cm(altura)} cm - {largura}x{altura} px",
                    largura / 2f, altura / 2f, SKTextAlign.Center, fonte, cor);
                // The second line sits 1.6 text sizes under the first; both are centred
                // horizontally on the sheet.
                c.DrawText("Por dentro, monte como quiser. Areas das fotos transparentes. Apague este texto.",
                    largura / 2f, altura / 2f + fonte.Size * 1.6f, SKTextAlign.Center, fonte, cor);
            }

            var png = Imagens.ParaPng(papel);
            entrada.Write(png, 0, png.Length);
        }

        // E os gabaritos com TODAS as cotas, para conferir as medidas: cm e px de cada foto, a posição
        // na arte e o passo a passo. O pacote de UM modelo vai SÓ com os PNGs.
        if (so is null)
        {
            // Only the full package carries the PDF.
            using var pdf = zip.CreateEntry("Gabaritos com as medidas.pdf", CompressionLevel.Optimal).Open();
            using var folha = new MemoryStream();
            // Gerar writes into memory first, leaving the position at the end, so it is rewound
            // before copying into the entry.
            Gerar(folha);
            folha.Position = 0;
            folha.CopyTo(pdf);
        }

        // UTF-8 without a byte order mark. The writer is declared after the archive, so it is
        // disposed first and its text is flushed before the ZIP is completed.
        using var leiaMe = new StreamWriter(zip.CreateEntry("LEIA-ME.txt").Open(), new System.Text.UTF8Encoding(false));
        leiaMe.Write(
            "Gabaritos das molduras do IxtaLia\n\n" +
            "REGRA: só a medida de fora precisa ser respeitada (tirinha 5x15, polaroid 7,5x10, 10x15 vertical ou horizontal).\n" +
            "Por dentro, monte como quiser: quantas fotos, onde e do formato que preferir.\n" +
            "A pasta \"Papeis vazios (recorte livre)\" tem o papel vazio no tamanho exato, para usar de base.\n\n" +
            "As outras pastas são MODELOS DE EXEMPLO: cada PNG está no tamanho exato da arte, a 300 dpi;\n" +
            "o cinza é a arte e as áreas brancas são as fotos (só uma sugestão).\n\n" +
            "Como usar:\n" +
            "1. Abra o gabarito no seu programa de arte e use como camada de base.\n" +
            "2. Desenhe a arte por cima, deixando as áreas das fotos TRANSPARENTES.\n" +
            "3. Exporte em PNG (com transparência), no mesmo tamanho em pixels.\n" +
            "4. No IxtaLia: Eventos > Modelos deste evento > Adicionar outro modelo (PNG).\n\n" +
            "Tirinha e polaroid saem 2 iguais na mesma folha 10x15 (o corte separa).\n" +
            "O PDF \"Gabaritos com as medidas\" traz cada formato em tamanho real, com as medidas em cm e em pixels.");
    }

    /// <summary>
    /// A moldura da folha: o gradiente nas bordas e a faixa no topo.
    /// </summary>
    private static void IdentidadeDaFolha(SKCanvas c, float pw, float ph)
    {
        // A diagonal gradient from the top-left to the bottom-right corner; Clamp holds the end
        // colors beyond those points.
        using var gradiente = SKShader.CreateLinearGradient(
            new SKPoint(0, 0), new SKPoint(pw, ph),
            [SKColor.Parse("#29B2A0"), SKColor.Parse("#7F5AD9"), SKColor.Parse("#1B2350")], [0f, 0.45f, 1f],
            SKShaderTileMode.Clamp);

        using var pincel = new SKPaint { Shader = gradiente, IsAntialias = true };

        // With even-odd filling, the inner rectangle cuts a hole in the outer one, so only a ring
        // Borda points wide is painted and the page interior stays untouched.
        using (var moldura = new SKPath { FillType = SKPathFillType.EvenOdd })
        {
            moldura.AddRect(SKRect.Create(0, 0, pw, ph));
            moldura.AddRect(SKRect.Create(Borda, Borda, pw - 2 * Borda, ph - 2 * Borda));
            c.DrawPath(moldura, pincel);
        }

        // The top band reuses the same brush, so its colors line up with the ring where the two
        // meet.
        c.DrawRect(0, 0, pw, Faixa, pincel);
    }

    /// <summary>
    /// A logomarca no canto de cima à direita da folha, tingida de azul-escuro.
    /// </summary>
    private static void LogoNoCanto(SKCanvas c, float pw)
    {
        // When the resource is missing, pages are drawn without a logo.
        var logo = Logo.Value;
        if (logo is null) return;

        const float alturaLogo = 16f;
        // Width follows the image's aspect ratio at a fixed 16-point height, so a 400 x 100 image
        // becomes 64 x 16 points.
        var larguraLogo = alturaLogo * logo.Width / logo.Height;

        // SrcIn keeps the image's alpha and replaces its color with Indigo.
        using var desenho = new SKPaint
        {
            IsAntialias = true,
            // Só a cor muda; a transparência do PNG fica como está.
            ColorFilter = SKColorFilter.CreateBlendMode(Indigo, SKBlendMode.SrcIn),
        };

        // The right edge sits Borda + 30 points from the page's right side (556 points on portrait
        // A4) and the top sits 36 points down.
        c.DrawImage(logo,
            SKRect.Create(pw - Borda - 30f - larguraLogo, 36, larguraLogo, alturaLogo),
            new SKSamplingOptions(SKCubicResampler.Mitchell),
            desenho);
    }

    /// <summary>
    /// Loaded on first use and kept for later pages and calls; Lazy's default mode runs the loader
    /// only once, even across threads.
    /// </summary>
    private static readonly Lazy<SKImage?> Logo = new(() =>
    {
        // If no embedded resource has this name, the stream is null and no logo is drawn.
        using var fluxo = typeof(GabaritosPdf).Assembly.GetManifestResourceStream("Cabine.Core.logo_ixtalia.png");
        return fluxo is null ? null : SKImage.FromEncodedData(fluxo);
    });

    /// <summary>
    /// Draws left-aligned text with y as the baseline and returns the next baseline, 1.25 times the
    /// size lower, so callers can chain lines; 10.5-point text advances 13.125 points.
    /// </summary>
    private static float Escrever(SKCanvas c, string texto, float x, float y, float tamanho,
        SKTypeface fonte, SKColor cor)
    {
        using var fonteSk = new SKFont(fonte, tamanho, 1f, 0f);
        using var pincel = new SKPaint { Color = cor, IsAntialias = true };

        c.DrawText(texto, x, y, SKTextAlign.Left, fonteSk, pincel);
        return y + tamanho * 1.25f;
    }

    /// <summary>
    /// Works like Escrever but centres the text on x and returns nothing, because its callers
    /// position each line themselves.
    /// </summary>
    private static void Centralizado(SKCanvas c, string texto, float x, float y, float tamanho,
        SKTypeface fonte, SKColor cor)
    {
        using var fonteSk = new SKFont(fonte, tamanho, 1f, 0f);
        using var pincel = new SKPaint { Color = cor, IsAntialias = true };

        c.DrawText(texto, x, y, SKTextAlign.Center, fonteSk, pincel);
    }

    /// <summary>Uma cota de projeto com as medidas em cm e px corridas.</summary>
    private static void Cota(SKCanvas c, float x1, float y1, float x2, float y2, string texto,
        SKTypeface fonte, bool horizontal)
    {
        // Draws a dimension line with end ticks and a label sitting on a white patch that hides
        // the line behind the text.
        using var linha = new SKPaint
        {
            Color = Indigo, StrokeWidth = 0.7f, IsAntialias = true, Style = SKPaintStyle.Stroke,
        };

        c.DrawLine(x1, y1, x2, y2, linha);

        if (horizontal)
        {
            // Ticks cross the line, reaching 4 points to each side at both ends.
            c.DrawLine(x1, y1 - 4, x1, y1 + 4, linha);
            c.DrawLine(x2, y2 - 4, x2, y2 + 4, linha);

            using var limpa = new SKPaint { Color = SKColors.White };
            using var fonteSk = new SKFont(fonte, 8.5f, 1f, 0f);
            // The patch is the text width plus 4 points of padding per side and 12 points tall,
            // centred on the line; the label baseline sits 3 points below the line.
            var largura = fonteSk.MeasureText(texto, null) + 8f;
            c.DrawRect((x1 + x2) / 2 - largura / 2, y1 - 6, largura, 12, limpa);

            Centralizado(c, texto, (x1 + x2) / 2, y1 + 3, 8.5f, fonte, Indigo);
        }
        else
        {
            c.DrawLine(x1 - 4, y1, x1 + 4, y1, linha);
            c.DrawLine(x2 - 4, y2, x2 + 4, y2, linha);

            // Save and Restore limit the rotation to this label.
            c.Save();
            // Rotating −90 degrees about the line's midpoint lets the label be drawn as if
            // horizontal at that point, so it reads bottom to top along the line.
            c.RotateDegrees(-90, x1, (y1 + y2) / 2);

            using var limpa = new SKPaint { Color = SKColors.White };
            using var fonteSk = new SKFont(fonte, 8.5f, 1f, 0f);
            var largura = fonteSk.MeasureText(texto, null) + 8f;
            // Same patch as the horizontal case, placed in the rotated coordinates.
            c.DrawRect(x1 - largura / 2, (y1 + y2) / 2 - 6, largura, 12, limpa);

            Centralizado(c, texto, x1, (y1 + y2) / 2 + 3, 8.5f, fonte, Indigo);
            c.Restore();
        }
    }

    /// <summary>Centímetros, com uma casa: 15,0.</summary>
    private static string Cm(int pixels) => (pixels / 300.0 * 2.54).ToString("0.0", Br);
}
