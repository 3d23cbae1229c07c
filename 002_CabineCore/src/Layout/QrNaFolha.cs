/*
 * Turns a link into a QR matrix and paints it onto the print sheet, clipped to the photo copy's
 * area. ConteudoQr picks the link for each destination, and PosicaoQr carries where the element
 * falls and at what zoom. The public Desenhar sets up the clip and hands off to the internal
 * Desenhar. That method builds the matrix with Matriz, paints the background and the dark runs,
 * then draws the caption placed by AreaTexto and, for samples, a label pill. Modules are placed in
 * absolute, pixel-rounded canvas coordinates, while text goes through Texto, which translates and
 * scales the canvas. AvisoTamanho and PoucoContraste are independent checks for the editor.
 */
using QRCoder;
using SkiaSharp;
using Cabine.Core.Infra;

namespace Cabine.Core.Layout;

/// <summary>O que um QR da folha vai abrir: a foto deste impresso ou a galeria do evento.</summary>
/// <param name="PastaRecursos">Pasta dos recursos do layout, para logos e fontes do QR.</param>
/// <param name="Exemplo">Marca o QR como conteúdo de teste: o layout ganha uma etiqueta "QR DE EXEMPLO".</param>
public sealed record ConteudoQr(string LinkFoto, string LinkGaleria, string? PastaRecursos = null,
    bool Exemplo = false)
{
    /// <summary>Texto dos QRs de exemplo quando nenhum link é informado.</summary>
    public const string TextoExemplo = "QR de exemplo do IxtaLia. Na foto impressa, este QR abre a foto do convidado.";

    /// <summary>
    /// GaleriaDoEvento picks the gallery link; every other destination falls back to the photo
    /// link.
    /// </summary>
    public string? Link(DestinoQr destino) =>
        destino == DestinoQr.GaleriaDoEvento ? LinkGaleria : LinkFoto;

    /// <summary>Um QR de exemplo: leva o texto de exemplo (ou o link informado) e vem marcado como exemplo.</summary>
    public static ConteudoQr DeExemplo(string? link = null, string? pastaRecursos = null)
    {
        // A blank link falls back to the sample text, and the same value fills both destinations,
        // so the sample reads the same whatever the element points to.
        string l = string.IsNullOrWhiteSpace(link) ? TextoExemplo : link.Trim();
        return new ConteudoQr(l, l, pastaRecursos, Exemplo: true);
    }
}

/// <summary>Um QR desenhado sobre a foto: qual elemento, onde está a própria cópia e onde ele cai.</summary>
/// <param name="Elemento">Propriedades do QR: tamanho e posição na folha base, cor, margem, texto.</param>
/// <param name="AreaCopia">Faixa da foto onde o QR aparece: ali é que ele fica recortado.</param>
/// <param name="X">Posição do QR hoje, na folha base.</param>
/// <param name="Y">Posição do QR hoje, na folha base.</param>
/// <param name="Escala">Zoom do QR hoje: 1 é o tamanho que o usuário desenhou.</param>
public sealed record PosicaoQr(ElementoLayout Elemento, Retangulo AreaCopia, double X, double Y, double Escala);

/// <summary>
/// O QR impresso na folha: a matriz gerada pelo QRCoder sem a folga padrão,
/// e a régua que mantém o QR lendo a foto impressa feita com celular.
/// </summary>
public static class QrNaFolha
{
    /// <summary>Lado mínimo em pontos da folha: 2 cm a 300 pt/pol.</summary>
    public const double LadoMinimo = 2.0 * Formatos.Dpi / 2.54;

    /// <summary>Lado das bolinhas novas, 2,5 cm a 300 pt/pol.</summary>
    public const double LadoNovo = 2.5 * Formatos.Dpi / 2.54;

    /// <summary>Pontos (1/300 pol) em centímetros, para a mensagem do aviso.</summary>
    public static double Centimetros(double pixels) => pixels / Formatos.Dpi * 2.54;

    /// <summary>Lado efetivo do QR: a caixa pode vir desenhada de lado a lado e o QR é quadrado.</summary>
    public static double Lado(ElementoLayout e) =>
        Math.Max(1, Math.Min(e.Largura, e.Altura));

    /// <summary>Matriz de módulos (true = escuro), um elemento por módulo, sem a folga que a lib acrescenta. Erro de correção Q.</summary>
    public static bool[,] Matriz(string conteudo)
    {
        using var gerador = new QRCodeGenerator();
        using QRCodeData dados = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.Q);
        // ModuleMatrix includes the quiet zone the library adds around the symbol. The core side
        // follows from the version: 21 modules for version 1, plus 4 per version. recorte is the
        // border on each side; for example, 29 rows at version 1 gives (29 - 21) / 2 = 4.
        int linhas = dados.ModuleMatrix.Count;
        int tamanho = 21 + 4 * (dados.Version - 1);
        int recorte = Math.Max(0, (linhas - tamanho) / 2);
        var matriz = new bool[tamanho, tamanho];
        for (int linha = 0; linha < tamanho; linha++)
        {
            var origem = dados.ModuleMatrix[linha + recorte];
            for (int coluna = 0; coluna < tamanho; coluna++)
                matriz[coluna, linha] = origem[coluna + recorte];
        }
        return matriz;
    }

    /// <summary>Tem link de verdade: o visitante lê o QR da folha e a página abre. Sem link o QR não se gera.</summary>
    public static bool SaiImpresso(ElementoLayout e, ConteudoQr conteudo) =>
        !string.IsNullOrWhiteSpace(conteudo.Link(e.Destino));

    /// <summary>Aviso de tamanho para a edição: null quando o QR tem o mínimo recomendado.</summary>
    public static string? AvisoTamanho(ElementoLayout e)
    {
        double pts = Lado(e);
        // Half a point of slack absorbs rounding in the editor. LadoMinimo is about 236.2, so
        // 235.8 passes. A side of 200 points is reported as 1.7 cm against 237 points.
        if (pts + 0.5 >= LadoMinimo) return null;
        return $"O QR está com {Centimetros(pts):0.0} cm. O mínimo recomendado é 2 cm ({Math.Ceiling(LadoMinimo)} pontos) para o celular ler a foto impressa.";
    }

    /// <summary>Quadradinhos de cor parecida com o fundo: o celular lê mal a foto impressa e o QR deixa de abrir.</summary>
    public static bool PoucoContraste(ElementoLayout e)
    {
        double frente = Luminancia(RenderizadorLayout.Cor(e.CorQuadradinhos, SKColors.Black));
        double fundo = Luminancia(RenderizadorLayout.Cor(e.CorFundoQr, SKColors.White));
        // The background must be at least 0.45 lighter than the modules. Light modules on a dark
        // background give a negative difference and are flagged too. Black on white gives 1; mid
        // grey 128 on white gives about 0.5.
        return fundo - frente < 0.45;
    }

    /// <summary>Faixa do texto embaixo do QR, com o dobro da largura do QR e centrada nele.</summary>
    /// <param name="larguraArte">Largura da área da copia: o texto sai nesta largura quando é menor, do contrário cortaria.</param>
    public static SKRect AreaTexto(ElementoLayout e, double larguraArte = 0)
    {
        // Coordinates are local to the QR's top-left at zoom 1, and the caller translates and
        // scales. Without larguraArte, the band is 2 × lado wide, starts at -lado/2, and sits
        // below a gap of 4% of the side.
        float lado = (float)Lado(e);
        float largura = lado * 2f;
        float altura = (float)Math.Max(8, e.TamanhoFonte * 1.5);
        float x = (lado - largura) / 2f;
        if (larguraArte > 0)
        {
            // Capping the width at larguraArte keeps the Clamp range non-negative, so Clamp cannot
            // throw. Example: lado 240, larguraArte 1000, e.X 900 gives width 480. An x of -120
            // would land at 780, which is clamped to 520, so x becomes -380.
            largura = Math.Min(largura, (float)larguraArte);
            x = (lado - largura) / 2f;
            x = (float)(Math.Clamp(e.X + x, 0, larguraArte - largura) - e.X);
        }
        return SKRect.Create(x, lado + lado * 0.04f, largura, altura);
    }

    /// <summary>
    /// O QR e o texto dele na cara do que vai para o papel, desenhados dentro da área da cópia.
    /// Nunca lança: se algo der errado, avisa e o layout sai sem o QR.
    /// </summary>
    public static void Desenhar(SKCanvas canvas, PosicaoQr posicao, ConteudoQr conteudo)
    {
        // Saving before the clip and restoring in finally keeps the clip from leaking into the
        // rest of the sheet, even when drawing throws.
        canvas.Save();
        try
        {
            var corte = posicao.AreaCopia;
            canvas.ClipRect(SKRect.Create(corte.X, corte.Y, corte.Largura, corte.Altura));
            // Dividing by the zoom turns the copy width into element units for AreaTexto; the
            // floor on escala avoids division by zero.
            Desenhar(canvas, posicao.Elemento, posicao.X, posicao.Y, posicao.Escala, conteudo,
                corte.Largura / Math.Max(0.0001, posicao.Escala));
        }
        catch (Exception e)
        {
            // Any failure is logged and swallowed, so one bad QR never stops the sheet from being
            // drawn.
            Log.Aviso("O QR code do layout não pôde ser desenhado; a folha segue sem ele.", e);
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Desenho a partir da origem do canvas: posição com o zoom aplicado e nada mais, assim a
    /// simulação da impressão reaproveita e escala junto com a foto.
    /// </summary>
    internal static void Desenhar(SKCanvas canvas, ElementoLayout e, double x, double y, double escala,
        ConteudoQr conteudo, double larguraArte)
    {
        double lado = Lado(e);
        string? link = conteudo.Link(e.Destino);
        // Without a link no matrix is built. Only the optional TextoSemLink is drawn in the QR's
        // square, using a copy so the caller's element keeps its Texto.
        if (string.IsNullOrWhiteSpace(link))
        {
            if (!string.IsNullOrWhiteSpace(e.TextoSemLink))
            {
                ElementoLayout aviso = e.Copiar();
                aviso.Texto = e.TextoSemLink;
                Texto(canvas, aviso, SKRect.Create(0, 0, (float)lado, (float)lado), x, y, escala, conteudo.PastaRecursos);
            }
            return;
        }
        bool[,] matriz = Matriz(link);
        int n = matriz.GetLength(0);
        int folga = Math.Clamp(e.MargemQr, 0, 10);
        int totalModulos = n + 2 * folga;
        // The zoom is folded into lado2 instead of a canvas transform, and the origin is rounded
        // to whole pixels.
        int px = (int)Math.Round(x);
        int py = (int)Math.Round(y);
        int lado2 = Math.Max(1, (int)Math.Round(lado * escala));
        using (var branco = new SKPaint { IsAntialias = false, Color = RenderizadorLayout.Cor(e.CorFundoQr, SKColors.White) })
            canvas.DrawRect(SKRect.Create(px, py, lado2, lado2), branco);
        double modulo = lado2 / (double)totalModulos;
        // The module size is floored to whole pixels when it is at least 1, so every module has
        // the same width; below 1 it stays fractional rather than collapsing to zero. The leftover
        // is split to centre the symbol. Example: lado2 300, n 25, folga 4 gives 33 modules; 9.09
        // floors to 9, leftover 3, offset 1, so modules start 37 pixels in.
        if (modulo >= 1) modulo = Math.Floor(modulo);
        double deslocamento = Math.Floor((lado2 - modulo * totalModulos) / 2.0);
        double dx = px + deslocamento + folga * modulo;
        double dy = py + deslocamento + folga * modulo;
        using var bolinha = new SKPaint { IsAntialias = false, Color = RenderizadorLayout.Cor(e.CorQuadradinhos, SKColors.Black) };
        for (int linha = 0; linha < n; linha++)
        {
            int coluna = 0;
            while (coluna < n)
            {
                // Each horizontal run of dark modules becomes one rectangle, so a row needs one
                // draw call per run rather than per module.
                if (!matriz[coluna, linha]) { coluna++; continue; }
                int inicio = coluna;
                while (coluna < n && matriz[coluna, linha]) coluna++;
                canvas.DrawRect(SKRect.Create((float)(dx + inicio * modulo), (float)(dy + linha * modulo),
                    (float)((coluna - inicio) * modulo), (float)modulo), bolinha);
            }
        }
        SKRect area = AreaTexto(e, larguraArte);
        if (!string.IsNullOrWhiteSpace(e.Texto)) Texto(canvas, e, area, x, y, escala, conteudo.PastaRecursos);
        // The sample label goes under the caption when there is one, otherwise under the QR
        // square.
        if (conteudo.Exemplo) EtiquetaExemplo(canvas, e, string.IsNullOrWhiteSpace(e.Texto) ? (float)lado : area.Bottom,
            x, y, escala);
    }

    private static void EtiquetaExemplo(SKCanvas canvas, ElementoLayout e, float baseTexto, double x, double y, double escala)
    {
        float lado = (float)Lado(e);
        // The pill height is 13% of the side, with a floor of 14, and the width is at least the
        // side or 6.5 heights. A side of 295 gives a height of about 38.4 and a width of 295.
        float altura = Math.Max(14, lado * 0.13f);
        float largura = Math.Max(lado, altura * 6.5f);
        // The pill goes above the QR when the element has room above it on the base sheet,
        // otherwise below baseTexto, with a gap of 3% of the side either way.
        float topo = e.Y - altura - lado * 0.03f >= 0 ? -altura - lado * 0.03f : baseTexto + lado * 0.03f;
        var faixa = SKRect.Create((lado - largura) / 2f, topo, largura, altura);
        canvas.Save();
        canvas.Translate((float)x, (float)y);
        canvas.Scale((float)escala);
        using (var brilho = new SKPaint { IsAntialias = true, Color = new SKColor(236, 137, 46) })
            canvas.DrawRoundRect(new SKRoundRect(faixa, altura / 2f, altura / 2f), brilho);
        canvas.Restore();
        var rotulo = new ElementoLayout
        {
            Tipo = TipoElemento.Texto,
            Texto = "QR DE EXEMPLO",
            Fonte = "Segoe UI",
            Negrito = true,
            EspacoLetras = altura * 0.06,
            TamanhoFonte = altura * 0.62,
            Cor = "#FFFFFFFF"
        };
        // Insetting by 40% of the height on each side keeps the label clear of the rounded ends.
        SKRect area = faixa; area.Inflate(-altura * 0.4f, 0);
        Texto(canvas, rotulo, area, x, y, escala, null);
    }

    /// <summary>
    /// Moves the origin to the QR and applies the zoom, so area is given in local units at zoom 1;
    /// Save and Restore keep the transform from leaking.
    /// </summary>
    private static void Texto(SKCanvas canvas, ElementoLayout e, SKRect area, double x, double y, double escala, string? pastaRecursos)
    {
        canvas.Save();
        canvas.Translate((float)x, (float)y);
        canvas.Scale((float)escala);
        RenderizadorLayout.DesenharTexto(canvas, e, area, pastaRecursos);
        canvas.Restore();
    }

    /// <summary>
    /// Returns a luminance from 0 to 1, weighted mostly by green.
    /// </summary>
    private static double Luminancia(SKColor cor) => (0.2126 * cor.Red + 0.7152 * cor.Green + 0.0722 * cor.Blue) / 255.0;
}
