/*
 * Builds the printed sheet in three layers on a white canvas. First, each guest photo is cropped
 * by RecortePreencher to fill its slot plus a small bleed, clipped to the column of its own art
 * copy, and drawn through the colour filter. Next, the artwork is drawn once over every art area,
 * covering the photos everywhere except its transparent windows. Last, the QR codes go on top,
 * unfiltered. RecortarUmaCopia cuts the first art area out of a finished sheet, so Montar must run
 * first, and the caller owns every bitmap returned.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Monta a folha final — as fotos preenchendo as janelas da arte e a arte por cima.
/// </summary>
public static class Montador
{
    /// <summary>Folga extra para a foto passar um pouco da janela e não deixar uma borda branca.</summary>
    public const int Sangria = 2;

    /// <param name="ajuste">Zoom e enquadramento aplicados igualmente a todas as fotos.</param>
    /// <param name="layout">A folha completa, com uma ou mais áreas de arte.</param>
    /// <param name="arte">A arte desenhada uma vez por área, em cima das fotos.</param>
    /// <param name="fotos">
    /// Pelo menos <see cref="LayoutFolha.FotosPorSessao"/> fotos, na ordem dos números de foto do layout.
    /// Cada uma é enquadrada individualmente, nunca se estende por cima da área ao lado, e recebe o
    /// <paramref name="filtro"/>.
    /// </param>
    /// <param name="espelhar">Espelha cada foto na horizontal.</param>
    public static SKBitmap Montar(
        LayoutFolha layout,
        SKBitmap arte,
        IReadOnlyList<SKBitmap> fotos,
        bool espelhar,
        AjusteFoto? ajuste = null,
        FiltroFoto filtro = FiltroFoto.Nenhum,
        ConteudoQr? qr = null)
    {
        ajuste ??= new AjusteFoto();
        // Photos beyond FotosPorSessao are ignored, and too few fail here before any bitmap is
        // allocated.
        if (fotos.Count < layout.FotosPorSessao)
            throw new ArgumentException($"A arte precisa de {layout.FotosPorSessao} foto(s), mas chegaram {fotos.Count}.", nameof(fotos));

        var folha = new SKBitmap(new SKImageInfo(layout.LarguraFolha, layout.AlturaFolha, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(folha);
        canvas.Clear(SKColors.White);

        // One Mitchell cubic sampler is shared by photos and art, so both are scaled with the same
        // resampling.
        var amostragem = new SKSamplingOptions(SKCubicResampler.Mitchell);
        using var paintFoto = new SKPaint { IsAntialias = true };

        using (var filtroCor = FiltrosFoto.Criar(filtro))
        using (var paintFiltro = new SKPaint { IsAntialias = true, ColorFilter = filtroCor })
        {
            // As fotos vão primeiro e a arte inteira por cima dos buracos — é assim que uma forma,
            // uma borda ou qualquer decoração entre uma foto e a outra fica por cima das duas. Como
            // cada foto é clipada na própria área + folga, dentro da faixa da sua cópia, nada vaza
            // para a cópia ao lado.
            var colunas = Math.Max(1, layout.AreasArte.Count);
            // The sheet is split into equal vertical columns, one per art area: a 1200 px sheet
            // with two areas gives 600 px columns, and with no areas Max(1) leaves a single column
            // spanning the sheet.
            var larguraCelulaFoto = layout.LarguraFolha / (float)colunas;
            var imagensFotos = fotos.Select(SKImage.FromBitmap).ToList();
            try
            {
                foreach (var p in layout.Fotos)
                {
                    // NumeroFoto counts from 1, so photo 1 is fotos[0], and several slots with the
                    // same number draw the same image.
                    var img = imagensFotos[p.NumeroFoto - 1];
                    var area = p.Area;
                    // The bleed grows the slot by Sangria on each side, so a slot at (100, 100) of
                    // 400 x 300 is drawn at (98, 98) of 404 x 304 and the art's window edges never
                    // show white.
                    var destino = SKRect.Create(area.X - Sangria, area.Y - Sangria, area.Largura + Sangria * 2, area.Altura + Sangria * 2);
                    var recorte = RecortePreencher(img.Width, img.Height, destino.Width, destino.Height, ajuste.Zoom, ajuste.DeslocamentoX, ajuste.DeslocamentoY);

                    // The column comes from the slot's horizontal centre: x 650, width 500 gives
                    // centre 900, 900 / 600 = column 1, so the clip runs from 600 to 1200 and the
                    // bleed stops at the copy's border; the clamp keeps centres past the sheet
                    // edges in range.
                    var coluna = Math.Clamp((int)((area.X + area.Largura / 2f) / larguraCelulaFoto), 0, colunas - 1);
                    var celulaFoto = SKRect.Intersect(destino, SKRect.Create(coluna * larguraCelulaFoto, 0, larguraCelulaFoto, layout.AlturaFolha));
                    // A slot lying entirely outside its column falls back to clipping only to its
                    // bleed rectangle.
                    if (celulaFoto.IsEmpty)
                        celulaFoto = destino;

                    canvas.Save();
                    // Without antialiasing, the clip edge is a hard pixel boundary rather than a
                    // blended one.
                    canvas.ClipRect(celulaFoto, SKClipOperation.Intersect, false);
                    if (espelhar)
                    {
                        // Mirroring around the destination's centre flips the photo in place so it
                        // stays in its slot; Restore undoes both the flip and the clip before the
                        // next photo.
                        canvas.Scale(-1, 1, destino.MidX, destino.MidY);
                    }
                    canvas.DrawImage(img, recorte, destino, amostragem, paintFiltro);
                    canvas.Restore();
                }
            }
            finally
            {
                // The SKImage wrappers are released even if a draw throws; the source bitmaps stay
                // with the caller.
                foreach (var img in imagensFotos)
                    img.Dispose();
            }

            // The art uses paintFoto, not paintFiltro, so the colour filter changes only the
            // photos.
            using var imagemArte = SKImage.FromBitmap(arte);
            foreach (var area in layout.AreasArte)
                canvas.DrawImage(imagemArte, SKRect.Create(area.X, area.Y, area.Largura, area.Altura), amostragem, paintFoto);
        }

        // O QR vai POR CIMA da arte inteira, sem a decoração apagar o código, e SEM o filtro das
        // fotos: o filtro é pra foto da câmera, e aplicá-lo nas cores dos módulos poderia comer o
        // contraste exatamente onde o código precisa ser lido.
        foreach (var posicao in layout.Qrs ?? [])
            QrNaFolha.Desenhar(canvas, posicao, qr ?? new ConteudoQr(null, null, null, false));

        canvas.Flush();
        return folha;
    }

    public static SKBitmap RecortarUmaCopia(SKBitmap folha, LayoutFolha layout)
    {
        // A primeira área da arte é a cópia recortada.
        var area = layout.AreasArte[0];
        var recorte = SKRectI.Create(area.X, area.Y, area.Largura, area.Altura);
        recorte.Intersect(SKRectI.Create(0, 0, folha.Width, folha.Height));

        // The copy has exactly the size of the area after clipping to the sheet, so an area
        // overhanging the sheet edge gives a smaller image.
        var copia = new SKBitmap(new SKImageInfo(recorte.Width, recorte.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(copia);
        canvas.DrawBitmap(folha, recorte, SKRect.Create(0, 0, recorte.Width, recorte.Height));
        canvas.Flush();
        return copia;
    }

    /// <summary>
    /// Recorte (em pixels da foto) que preenche a janela de destino sem deformar:
    /// escala = máxima(dstW/photoW, dstH/photoH) — foto preenchida, excedente cortado do eixo sobrando.
    /// </summary>
    /// <returns>
    /// O recorte, com <paramref name="zoom"/> limitado entre 1x e 4x: acima de 1x o recorte encolhe
    /// e a foto aparece mais de perto.
    ///
    /// <paramref name="deslocamentoX"/>/<paramref name="deslocamentoY"/> (de -1 a +1) deslocam o recorte
    /// a partir do centro da foto, dentro da sobra de imagem que o destino não usa em cada eixo.
    /// </returns>
    public static SKRect RecortePreencher(int larguraFoto, int alturaFoto, float larguraDestino, float alturaDestino,
        double zoom = 1, double deslocamentoX = 0, double deslocamentoY = 0)
    {
        // A zoom below 1 is treated as 1, so the crop is never larger than the photo.
        zoom = Math.Clamp(zoom, 1d, 4d);

        // For a 1200 x 900 photo into a 400 x 400 window, the scale is max(0.333, 0.444) = 0.444,
        // giving a 900 x 900 crop; at zoom 2 it becomes 0.889 and a 450 x 450 crop.
        var escala = Math.Max(larguraDestino / larguraFoto, alturaDestino / alturaFoto) * zoom;
        var recorteLargura = larguraDestino / (float)escala;
        var recorteAltura = alturaDestino / (float)escala;

        var folgaX = larguraFoto - recorteLargura;
        var folgaY = alturaFoto - recorteAltura;

        // The offset moves within the unused margin: with a 900 px crop of a 1200 px photo the
        // margin is 300, so offset 0 gives x = 150, +1 gives 300 and -1 gives 0, and the crop
        // never leaves the photo.
        var x = folgaX / 2 + folgaX / 2 * (float)Math.Clamp(deslocamentoX, -1, 1);
        var y = folgaY / 2 + folgaY / 2 * (float)Math.Clamp(deslocamentoY, -1, 1);

        return SKRect.Create(x, y, recorteLargura, recorteAltura);
    }
}
