/*
 * Checks a customer's frame PNG against the paper sizes. Analisar by path opens the file, turns
 * any open failure into a single error and disposes the bitmap afterwards. The bitmap overload
 * picks the format, either forced or detected from the pixel size, then checks transparency,
 * finds the transparent holes and the sheet layout, and checks effective dpi and exact aspect
 * ratio. Errors reject the art while warnings only alert, and Valida reads only the errors and
 * the format.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Um resultado da análise: tudo que a validação do admin e o montador usam.
/// </summary>
public sealed class ResultadoAnalise
{
    public int LarguraArte { get; init; }
    public int AlturaArte { get; init; }
    public FormatoArte? Formato { get; init; }
    public List<Retangulo> Buracos { get; init; } = new();
    public LayoutFolha? Layout { get; init; }

    /// <summary>
    /// Erros and Avisos are created with the result and filled by the analyser; any entry in Erros
    /// makes Valida false, while Avisos never does.
    /// </summary>
    public List<string> Erros { get; } = new();
    public List<string> Avisos { get; } = new();
    public bool Valida => Erros.Count == 0 && Formato is not null;
}

/// <summary>
/// Valida a arte PNG do cliente e devolve mensagens legíveis (em português simples):
/// <see cref="ResultadoAnalise.Erros"/> reprovam a arte, <see cref="ResultadoAnalise.Avisos"/> só alertam.
/// </summary>
public static class AnalisadorArte
{
    /// <summary>Resolução recomendada e mínima, em dpi no eixo maior da folha.</summary>
    public const double DpiMinimoRecomendado = 250;   // abaixo disso avisa
    /// <summary>
    /// Both limits apply to the dpi computed on the longer side: below 150 gives the blurry
    /// warning, and from 150 up to under 250 gives the milder one.
    /// </summary>
    public const double DpiMinimoAceitavel = 150;     // abaixo disso avisa que sai borrada

    /// <summary>Tolerância relativa pra considerar a proporção "exata".</summary>
    public const double ToleranciaProporcaoExata = 0.005;

    /// <summary>Atalho que abre por caminho e libera o handle antes de devolver.</summary>
    public static ResultadoAnalise Analisar(string caminhoPng, FormatoArte? formatoForcado = null)
    {
        SKBitmap? arte = null;
        // A file that throws on open is logged and then handled the same way as one that opens as
        // null.
        try { arte = Imagens.AbrirArquivo(caminhoPng); }
        catch (Exception ex) { Infra.Log.Aviso("Falha ao abrir a arte " + caminhoPng, ex); }
        if (arte is null)
            return new ResultadoAnalise { Erros = { "Não foi possível abrir a imagem. Use um arquivo PNG com fundo transparente." } };
        // using on the existing variable disposes the bitmap once the bitmap overload returns.
        using (arte) return Analisar(arte, formatoForcado);
    }

    /// <summary>
    /// <paramref name="formatoForcado"/>: quando informado, usa esse formato em vez de
    /// detectar pela medida da arte.
    /// </summary>
    public static ResultadoAnalise Analisar(SKBitmap arte, FormatoArte? formatoForcado = null)
    {
        int w = arte.Width, h = arte.Height;

        // A forced format skips detection, so the dpi and ratio checks below are made against the
        // forced paper even if the art's size fits another.
        var formato = formatoForcado ?? Formatos.Detectar(w, h, 0.05);

        // Bitmaps whose alpha type is Opaque skip the pixel scan and count as having no
        // transparency.
        bool temTransparencia = arte.AlphaType != SKAlphaType.Opaque &&
                                DetectorBuracos.TemTransparencia(arte);
        // The holes are looked for only in art with transparency, and the sheet layout only when
        // there is a format and at least one hole.
        var buracos = temTransparencia ? DetectorBuracos.Detectar(arte) : new List<Retangulo>();

        var resultado = new ResultadoAnalise
        {
            LarguraArte = w,
            AlturaArte = h,
            Formato = formato,
            Buracos = buracos,
            Layout = formato is { } paraLayout && buracos.Count > 0 ? CalculadorLayout.Calcular(w, h, buracos, paraLayout) : null
        };

        // Without a format this error is added, and every format-based check below is skipped.
        if (formato is null)
            resultado.Erros.Add(
                $"A medida de fora desta arte ({w} × {h} px) não é de nenhum papel. " +
                "Ela precisa ter uma destas medidas: 600 × 1800 (tirinha 5x15), 900 × 1200 (polaroid 7,5x10), " +
                "1200 × 1800 (10x15 vertical) ou 1800 × 1200 (10x15 horizontal). " +
                "Tamanho maior serve, desde que a proporção seja a mesma. Peça ao designer para exportar " +
                "nessa medida; por dentro ele monta como quiser.");

        if (!temTransparencia)
            resultado.Erros.Add("A arte não tem área transparente. As áreas onde entram as fotos " +
                                "precisam ficar vazadas (transparentes) no PNG, não brancas.");

        var areaMin = 0.03 * w * h;
        foreach (var b in buracos)
        {
            if (b.Area < areaMin)
            {
                resultado.Avisos.Add("Há uma área transparente muito pequena. Confira se ela é mesmo lugar de foto.");
                break;
            }
        }

        if (formato is { } f)
        {
            // The Polaroid's longer side is 4 in, so it is divided by 4 (1200 px gives 300 dpi); every
            // other format's longer side is 6 in, divided by 6: 1800 px gives 300 dpi and no
            // warning, 1200 gives 200 and the milder warning, and 840 gives 140 and the blurry one.
            double eixoMaior = Math.Max(w, h) / (f == FormatoArte.Polaroid ? 4.0 : 6.0);
            if (eixoMaior < DpiMinimoAceitavel)
                resultado.Avisos.Add($"Resolução muito baixa ({eixoMaior:0} dpi). A arte vai sair borrada " +
                                     $"na impressão. Peça ao designer um arquivo maior.");
            else if (eixoMaior < DpiMinimoRecomendado)
                resultado.Avisos.Add($"Resolução um pouco baixa ({eixoMaior:0} dpi). O ideal é 300 dpi.");

            double proporcaoEsperada = Formatos.Proporcao(f);
            // The deviation is measured relative to the expected ratio: if Proporcao gave 0.6667
            // and the art were 1210 × 1800 (0.6722), the difference of about 0.8% exceeds 0.5% and
            // adds the warning.
            if (Math.Abs((double)w / h - proporcaoEsperada) / proporcaoEsperada > ToleranciaProporcaoExata)
            {
                // The exact pixel size for the format appears in the message.
                var (pw, ph) = ProjetoLayout.TamanhoArte(f);
                resultado.Avisos.Add(
                    $"A medida desta arte ({w} × {h} px) não tem a proporção exata do papel ({pw} × {ph} px). " +
                    "Ela entra, mas pode sair um pouco esticada ou com uma faixa branca fina na borda. " +
                    "Para sair perfeita, peça ao designer a medida exata.");
            }
        }

        return resultado;
    }
}
