/*
 * Turns camera JPEG bytes into bitmaps, rotates them, and encodes bitmaps back to JPEG or PNG.
 * AbrirFoto decodes at a reduced scale chosen from the requested shortest side, then passes the
 * result to Girar when a rotation is asked. ParaJpeg encodes and then hands the bytes to
 * JpegDpi.Definir to stamp the print density; ParaPng keeps alpha and is what GabaritosPdf uses
 * for its masks. Returned bitmaps are new and owned by the caller.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Abre as fotos da câmera e grava o JPEG de entrega com o DPI no cabeçalho.
/// </summary>
public static class Imagens
{
    /// <summary>
    /// Abre um JPEG aplicando o fator de downsample na decodificação.
    /// </summary>
    /// <remarks>
    /// Sem isso, uma foto de 24 MP crua vira um bitmap de 96 MB na memória; decodificada já reduzida,
    /// com o lado menor perto de <paramref name="ladoMinimo"/>, ocupa bem menos.
    /// </remarks>
    public static SKBitmap AbrirFoto(byte[] jpeg, int ladoMinimo = 2400, int rotacaoGraus = 0)
    {
        // A null codec means the bytes are not an image the codec can read.
        using var dados = SKData.CreateCopy(jpeg);
        using var codec = SKCodec.Create(dados) ?? throw new InvalidDataException("A foto recebida da câmera está corrompida.");

        var original = codec.Info;
        var ladoMenor = Math.Min(original.Width, original.Height);
        // The scale never exceeds 1, so small photos are not enlarged: a 6000 x 4000 photo with
        // ladoMinimo 2400 gives 2400 / 4000 = 0.6.
        var fator = Math.Min(1f, (float)ladoMinimo / ladoMenor);

        // The codec answers with the nearest size it can decode to directly, which may be smaller
        // than the one asked.
        var destino = codec.GetScaledDimensions(fator);

        // Não deixa pequeno demais em nenhum eixo: se a redução do codec passar do ponto, abre no tamanho original.
        if (Math.Min(destino.Width, destino.Height) < Math.Min(ladoMinimo, ladoMenor))
            destino = original.Size;

        // The bitmap is allocated at the chosen size, and the codec scales while decoding straight
        // into its pixels.
        var info = new SKImageInfo(destino.Width, destino.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);

        var resultado = codec.GetPixels(info, bitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields a bitmap holding whatever
        // part was decoded.
        if (resultado != SKCodecResult.Success && resultado != SKCodecResult.IncompleteInput)
        {
            // Disposed here because the caller never receives it when decoding fails.
            bitmap.Dispose();
            throw new InvalidDataException($"Não foi possível decodificar a foto ({resultado}).");
        }

        // A rotação fica aqui, perto das dimensões nativas da câmera, e não no bitmap final da moldura.
        if (rotacaoGraus % 360 == 0) return bitmap;

        // Only angles that are not multiples of 360 reach this point. The decoded bitmap is
        // disposed once Girar has drawn it into a new one, and also when Girar throws on an angle
        // that is not a right angle.
        using (bitmap)
            return Girar(bitmap, rotacaoGraus);
    }

    /// <summary>Abre uma imagem qualquer em bitmap, sem redução; null se o conteúdo não é imagem.</summary>
    public static SKBitmap? AbrirArquivo(string caminho) => Abrir(File.ReadAllBytes(caminho));

    /// <summary>Abre uma imagem em bytes, sem redução; null se o conteúdo não é imagem.</summary>
    public static SKBitmap? Abrir(byte[] imagem)
    {
        // Decoding through SKData gives null for unreadable bytes, where the byte[] overload throws.
        using var dados = SKData.CreateCopy(imagem);
        return SKBitmap.Decode(dados);
    }

    /// <summary>
    /// A mesma imagem girada em 90, 180 ou 270 graus.
    /// </summary>
    public static SKBitmap Girar(SKBitmap origem, int graus)
    {
        // Brings any angle into the range 0 to 359: −90 becomes 270, and 450 becomes 90.
        graus = ((graus % 360) + 360) % 360;

        if (graus is not (0 or 90 or 180 or 270))
            throw new ArgumentException("A rotação deve ser 0, 90, 180 ou 270 graus.", nameof(graus));

        // Quarter turns swap width and height, so 4000 x 6000 turned by 90 degrees becomes 6000 x
        // 4000.
        var porNoventa = graus is 90 or 270;
        var largura = porNoventa ? origem.Height : origem.Width;
        var altura = porNoventa ? origem.Width : origem.Height;

        var info = new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul);
        var destino = new SKBitmap(info);

        using var c = new SKCanvas(destino);
        // The transforms apply to the drawing in reverse order: the source is shifted so its
        // centre sits at the origin, rotated there, then moved to the destination's centre. This
        // keeps the rotated image exactly inside the swapped size.
        c.Translate(largura / 2f, altura / 2f);
        c.RotateDegrees(graus);
        c.Translate(-origem.Width / 2f, -origem.Height / 2f);
        c.DrawBitmap(origem, 0, 0);
        // Flush makes sure the drawing has reached the destination bitmap before it is returned.
        c.Flush();

        return destino;
    }

    /// <summary>
    /// Grava o JPEG com o DPI no cabeçalho, para a gráfica imprimir na medida certa mesmo sem redimensionar a arte.
    /// </summary>
    /// <remarks>
    /// O DPI embutido não altera os pixels: a arte de 1200x1800 continua tendo 1200x1800 pixels. Ele apenas diz
    /// ao software de impressão quantos pixels cabem em cada polegada, o que dá a folha na medida em cm.
    /// </remarks>
    public static byte[] ParaJpeg(SKBitmap imagem, int qualidade = 95, int dpi = Formatos.Dpi)
    {
        using var instantanea = SKImage.FromBitmap(imagem);
        // quality is the encoder's 0 to 100 setting; the density is stamped afterwards, on the
        // encoded bytes.
        using var dados = instantanea.Encode(SKEncodedImageFormat.Jpeg, qualidade)
            ?? throw new InvalidOperationException("Falha ao gerar o JPEG.");

        return JpegDpi.Definir(dados.ToArray(), dpi);
    }

    /// <summary>
    /// Reduz um bitmap RGBA para que o maior lado fique em <paramref name="lado"/>, sem distorcer.
    /// </summary>
    public static SKBitmap Reduzir(SKBitmap imagem, int lado) =>
        Cabine.Core.Efeitos.EfeitosArtisticos.Reduzir(imagem, lado);

    /// <summary>
    /// O mesmo bitmap como PNG, preservando o canal alfa.
    /// </summary>
    public static byte[] ParaPng(SKBitmap imagem)
    {
        using var instantanea = SKImage.FromBitmap(imagem);
        // PNG keeps the alpha channel, which the transparent photo areas depend on.
        using var dados = instantanea.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Falha ao gerar o PNG.");

        return dados.ToArray();
    }
}
