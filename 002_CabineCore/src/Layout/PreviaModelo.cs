/*
 * Builds the thumbnail for a template card. Each pose gets one photo: the template's own photo
 * when it opens, otherwise an illustration of the chosen type or a dark grey block. The photos go
 * to Montador.Montar without mirroring, with a sample QR when none is given. The result is cut
 * down to one copy unless folhaInteira is set, then scaled to at most AlturaMaxima pixels tall,
 * and every temporary bitmap is disposed before returning.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// A miniatura do modelo no cartão da lista, para a pessoa escolher a arte.
/// Usa as fotos da própria pasta do modelo quando elas existem; sem fotos, cai nos exemplos
/// ilustrados embutidos.
/// </summary>
public static class PreviaModelo
{
    /// <summary>
    /// Altura máxima da imagem devolvida; uma prévia mais alta é reduzida para essa altura.
    /// </summary>
    public const int AlturaMaxima = 1000;

    /// <param name="arte">O modelo inteiro (folha); aqui só é desenhado, nunca liberado.</param>
    /// <param name="fotosProprias">Fotos da pasta do modelo, na ordem das fotos do layout; pode ser menos que a quantidade dele.</param>
    /// <param name="ajuste">O ajuste de foto aplicado na montagem.</param>
    public static SKBitmap Gerar(SKBitmap arte, LayoutFolha layout, TipoExemplo tipo, IReadOnlyList<byte[]>? fotosProprias = null, AjusteFoto? ajuste = null, FiltroFoto filtro = FiltroFoto.Nenhum, bool folhaInteira = false, ConteudoQr? qr = null)
    {
        var fotos = new List<SKBitmap>();
        try
        {
            for (var numero = 1; numero <= layout.FotosPorSessao; numero++)
            {
                // The first slot carrying each pose number sets the size of a generated
                // illustration or grey block; First throws when no slot has that number.
                var area = layout.Fotos.First(f => f.NumeroFoto == numero).Area;
                SKBitmap? foto = null;
                if (fotosProprias is { Count: > 0 })
                {
                    try
                    {
                        // Own photos are reused in a cycle, so two files and four poses give files
                        // 0, 1, 0, 1; a file that fails to open is logged and replaced, so one bad
                        // file does not stop the preview.
                        foto = Imagens.AbrirFoto(fotosProprias[(numero - 1) % fotosProprias.Count], 900);
                    }
                    catch (Exception erro)
                    {
                        Infra.Log.Aviso("Foto de exemplo não pôde ser aberta; usando ilustração.", erro);
                    }
                }
                fotos.Add(foto ?? (tipo == TipoExemplo.Nenhum
                    ? Vazio(area.Largura, area.Altura)
                    : FotosExemplo.Gerar(tipo, numero, area.Largura, area.Altura)));
            }

            // Sem folhaInteira, a prévia mostra só a cópia recortada da folha.
            using var folha = Montador.Montar(layout, arte, fotos, espelhar: false, ajuste, filtro, qr ?? ConteudoQr.DeExemplo(null, null));
            using SKBitmap copia = folhaInteira ? folha.Copy() : Montador.RecortarUmaCopia(folha, layout);
            // A copy is returned because copia is disposed when the block ends.
            if (copia.Height <= AlturaMaxima)
                return copia.Copy();
            var escala = AlturaMaxima / (float)copia.Height;
            // The width keeps the aspect ratio, so a 600 x 1800 copy becomes 333 x 1000; Max(1)
            // prevents a zero width.
            var tamanho = new SKImageInfo(Math.Max(1, (int)(copia.Width * escala)), AlturaMaxima, SKColorType.Rgba8888, SKAlphaType.Premul);
            return copia.Resize(tamanho, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        finally
        {
            // Every photo opened or generated here is disposed even on failure, while arte stays
            // with the caller.
            foreach (var foto in fotos)
                foto.Dispose();
        }
    }

    private static SKBitmap Vazio(int largura, int altura)
    {
        var foto = new SKBitmap(new SKImageInfo(Math.Max(1, largura), Math.Max(1, altura), SKColorType.Rgba8888, SKAlphaType.Premul));
        foto.Erase(new SKColor(42, 42, 42));
        return foto;
    }
}
