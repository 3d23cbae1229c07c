/*
 * Builds the paper sheet for the print assistant. The tablet sends one finished copy of the art;
 * Montar repeats it on a white sheet of the format's size, each copy where CalculadorLayout places
 * it, and encodes the sheet as a 300 dpi JPEG. Formato turns the tablet's format name into a
 * FormatoArte.
 */
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Assistente;

/// <summary>A folha de papel montada com a arte pronta que o iPad manda.</summary>
public static class FolhaImpressao
{
    /// <summary>O formato pelo nome, sem diferenciar maiúsculas; null se o nome não for de um formato.</summary>
    public static FormatoArte? Formato(string? nome) => Enum.GetValues<FormatoArte>()
        .Select(f => (FormatoArte?)f)
        .FirstOrDefault(f => string.Equals(f.ToString(), nome, StringComparison.OrdinalIgnoreCase));

    /// <summary>A folha do formato com as cópias da arte, em JPEG de 300 dpi. Foto ilegível lança exceção.</summary>
    public static byte[] Montar(byte[] foto, FormatoArte formato)
    {
        using var arte = Imagens.AbrirFoto(foto);
        // Um só buraco, a arte inteira: o cálculo dá onde cada cópia fica na folha.
        var layout = CalculadorLayout.Calcular(arte.Width, arte.Height, [new Retangulo(0, 0, arte.Width, arte.Height)], formato);
        using var folha = new SKBitmap(layout.LarguraFolha, layout.AlturaFolha);
        using (var tela = new SKCanvas(folha))
        using (var imagem = SKImage.FromBitmap(arte))
        {
            tela.Clear(SKColors.White);
            foreach (var area in layout.AreasArte)
                tela.DrawImage(imagem, SKRect.Create(area.X, area.Y, area.Largura, area.Altura),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        return Imagens.ParaJpeg(folha);
    }
}
