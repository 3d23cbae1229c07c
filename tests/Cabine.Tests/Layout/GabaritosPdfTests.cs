/*
 * Checks the template package. GabaritosPdf.Gerar writes a PDF to a stream. GerarZip writes a zip
 * with one grey mask PNG per frame measurement, blank papers for free cropping, a read-me and the
 * PDF. When a single format is passed, the zip holds only that format's PNGs. Mask entry names are
 * built from NomeDescritivo plus the pixel size.
 */
using System.IO.Compression;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class GabaritosPdfTests
{
    [Fact]
    public void PacoteTrazMascarasPapeisVaziosPdfELeiaMe()
    {
        using var pdf = new MemoryStream();
        GabaritosPdf.Gerar(pdf);
        // Every PDF starts with the bytes %PDF, so the first four bytes prove the format.
        Assert.Equal("%PDF"u8.ToArray(), pdf.ToArray()[..4]);

        using var destino = new MemoryStream();
        GabaritosPdf.GerarZip(destino);
        // GerarZip must leave the caller's stream open, or the rewind and the reads below would
        // fail.
        Assert.True(destino.CanWrite);   // o fluxo de quem chamou continua aberto
        destino.Position = 0;
        using var zip = new ZipArchive(destino);
        var medidas = MoldurasIxtaLia.TodasAsMedidas().ToList();
        var pngs = zip.Entries.Where(e => e.FullName.EndsWith(".png")).ToList();
        // One PNG per measurement plus one blank paper per format in FormatosDoZip; the next check
        // puts exactly four blank papers in their own folder.
        Assert.Equal(medidas.Count + GabaritosPdf.FormatosDoZip.Length, pngs.Count);
        Assert.Equal(4, pngs.Count(e => e.FullName.StartsWith("Papeis vazios (recorte livre)/")));
        Assert.Contains(zip.Entries, e => e.FullName == "LEIA-ME.txt" && e.Length > 0);

        // Cada máscara tem a medida da arte, cinza com as fotos em branco.
        var m = medidas[0];
        // The entry path swaps the middle-dot separator for a hyphen and appends the size at 300
        // dpi; the null-forgiving operator makes a missing entry fail right here.
        using (var fluxo = zip.GetEntry($"Tirinha/{GabaritosPdf.NomeDescritivo(m).Replace(" · ", " - ")} ({m.Largura}x{m.Altura} px, 300 dpi).png")!.Open())
        using (var mascara = SKBitmap.Decode(fluxo))
        {
            Assert.Equal((m.Largura, m.Altura), (mascara.Width, mascara.Height));
            // Five pixels inside the first photo slot must be white, while the corner outside
            // every slot shows the mask grey.
            Assert.Equal(SKColors.White, mascara.GetPixel(m.Fotos[0].X + 5, m.Fotos[0].Y + 5));
            Assert.Equal(SKColor.Parse("#7A7A7A"), mascara.GetPixel(2, 2));
        }
        using var pdfNoZip = zip.GetEntry("Gabaritos com as medidas.pdf")!.Open();
        var inicio = new byte[4];
        pdfNoZip.ReadExactly(inicio);
        Assert.Equal("%PDF"u8.ToArray(), inicio);
    }

    [Fact]
    public void PacoteDeUmFormatoVemSoComOsPngsDele()
    {
        using var destino = new MemoryStream();
        GabaritosPdf.GerarZip(destino, FormatoArte.Polaroid);
        destino.Position = 0;
        using var zip = new ZipArchive(destino);
        var nomes = zip.Entries.Select(e => e.FullName).Where(n => n != "LEIA-ME.txt").ToList();
        // Apart from the read-me, the zip holds one entry per Polaroid measurement plus one more,
        // every name mentions Polaroid, and the next check rules out the PDF.
        Assert.Equal(MoldurasIxtaLia.TodasAsMedidas().Count(m => m.Formato == FormatoArte.Polaroid) + 1, nomes.Count);
        Assert.All(nomes, n => Assert.Contains("Polaroid", n));
        Assert.DoesNotContain(nomes, n => n.EndsWith(".pdf"));
    }
}
