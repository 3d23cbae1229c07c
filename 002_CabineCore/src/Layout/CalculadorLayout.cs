/*
 * Lays out repeated copies of an artwork on a print sheet. Calcular gets the sheet size and copy
 * count from Formatos and derives one uniform scale from them. It then centres each copy in its
 * own width sector and maps every hole and QR element into sheet coordinates. The resulting
 * LayoutFolha holds those rectangles, the photos per session and the effective DPI, and
 * ProporcaoFoto later reads a hole's aspect ratio from it.
 */
namespace Cabine.Core.Layout;

/// <summary>Uma posição de foto dentro da folha: o número da foto (1, 2, 3…) e o retângulo de onde a imagem sai.</summary>
public sealed record PosicaoFoto(int NumeroFoto, Retangulo Area);

/// <summary>Como uma arte é repetida numa folha (4x6 ou A4), e onde cada foto do agenciamento entra.</summary>
public sealed record LayoutFolha(
    FormatoArte Formato,
    int LarguraFolha,
    int AlturaFolha,
    IReadOnlyList<Retangulo> AreasArte,
    IReadOnlyList<PosicaoFoto> Fotos,
    int FotosPorSessao,
    double DpiEfetivo,
    IReadOnlyList<PosicaoQr>? Qrs = null)
{
    /// <summary>Proporção (largura ÷ altura) da foto/buraco de número dado. Se o número não existir (ou a arte não for agenciada), devolve a da foto 1 — no-regression.</summary>
    public double ProporcaoFoto(int numeroFoto)
    {
        // When no photo carries the requested number, the first entry is used instead.
        var pos = Fotos.FirstOrDefault(f => f.NumeroFoto == numeroFoto) ?? Fotos[0];
        // The ratio comes from the rounded, scaled rectangle, so it may differ slightly from the
        // hole's ratio in the artwork.
        return (double)pos.Area.Largura / pos.Area.Altura;
    }

    /// <summary>Tem pelo menos um QR no layout.</summary>
    public bool TemQr => Qrs is { Count: > 0 };
}

/// <summary>
/// Cálculo do encaixe da arte na folha: repete a arte tantas vezes quanto o formato pede,
/// com a mesma escala em todas as cópias, cada uma centrada no seu setor da largura.
/// </summary>
public static class CalculadorLayout
{
    /// <param name="buracos">Um retângulo por foto em cada cópia, na resolução da arte; o <c>NumeroFoto</c> de cada um vem do <c>poses</c> correspondente (ou 1..n, se não vier).</param>
    public static LayoutFolha Calcular(int larguraArte, int alturaArte, IReadOnlyList<Retangulo> buracos, FormatoArte formato,
        IReadOnlyList<ElementoLayout>? qrs = null, IReadOnlyList<int>? poses = null)
    {
        // Rejecting zero holes keeps at least one photo per copy, which the first-photo fallback
        // in ProporcaoFoto and the session count depend on.
        if (buracos.Count == 0) throw new ArgumentException("A arte não tem buracos.", nameof(buracos));

        var (larguraFolha, alturaFolha) = Formatos.Folha(formato);
        var copias = Formatos.Copias(formato);
        // Each copy gets an equal slice of the sheet width; for example, an 1800-wide sheet with 2
        // copies gives 900 per copy.
        var areaDaCopia = (double)larguraFolha / copias;
        // Escala única de todas as cópias: cabe largura no setor e altura na folha
        var escala = Math.Min(areaDaCopia / larguraArte, (double)alturaFolha / alturaArte);
        // For a 600x900 artwork in a 900-wide sector of a 1200-high sheet, escala = min(1.5,
        // 1.333) = 1.333, so each copy is 800x1200.
        var lArte = (int)Math.Round(larguraArte * escala);
        var aArte = (int)Math.Round(alturaArte * escala);

        var areas = new List<Retangulo>();
        var fotos = new List<PosicaoFoto>();
        var qrsPos = new List<PosicaoQr>();
        for (var i = 0; i < copias; i++)
        {
            // Distribui as cópias uniformemente na largura, cada uma centrada no seu setor
            var x = (int)Math.Round(i * areaDaCopia + (areaDaCopia - lArte) / 2);
            // The vertical offset is the same for every copy; in the example above, y is 0 and the
            // second copy starts at x = 900 + 50 = 950.
            var y = (int)Math.Round((alturaFolha - aArte) / 2.0);
            var copia = new Retangulo(x, y, lArte, aArte);
            areas.Add(copia);

            // QRs da arte desta cópia (escalados como o resto do layout)
            foreach (var e in qrs ?? [])
                qrsPos.Add(new PosicaoQr(e, copia, x + e.X * escala, y + e.Y * escala, escala));

            for (var j = 0; j < buracos.Count; j++)
            {
                var b = buracos[j];
                // Poses are matched to holes by index, and holes beyond the end of the poses list
                // are numbered by position instead (j + 1).
                var numero = poses is not null && j < poses.Count ? poses[j] : j + 1;
                // The same hole numbers repeat once per copy, each shifted by its copy's origin.
                fotos.Add(new PosicaoFoto(numero, new Retangulo(
                    (int)Math.Round(x + b.X * escala),
                    (int)Math.Round(y + b.Y * escala),
                    (int)Math.Round(b.Largura * escala),
                    (int)Math.Round(b.Altura * escala))));
            }
        }

        // Com uma pose por buraco, a sessão tem tantas fotos quanto o maior número de pose.
        var fotosPorSessao = poses is not null && poses.Count == buracos.Count ? poses.Max() : buracos.Count;

        // DPI efetivo: cada pixel 10x15 (300 dpi) virou 'escala' pixels na folha
        return new LayoutFolha(formato, larguraFolha, alturaFolha, areas, fotos, fotosPorSessao, Formatos.Dpi / escala, qrsPos);
    }
}
