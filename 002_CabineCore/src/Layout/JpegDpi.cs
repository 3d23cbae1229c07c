/*
 * Patches the JFIF header of an encoded JPEG so the file carries a print density, and reads that
 * density back; Imagens.ParaJpeg calls Definir on every JPEG it encodes.
 */
namespace Cabine.Core.Layout;

/// <summary>
/// Grava a densidade de impressão no cabeçalho do JPEG, sem tocar nos pixels.
/// </summary>
/// <remarks>
/// Com o DPI no cabeçalho JFIF, quem reabrir o arquivo não o interpreta com os 72 dpi da tela.
/// </remarks>
public static class JpegDpi
{
    /// <summary>Grava o DPI no cabeçalho JFIF. Um JPEG sem ele recebe um APP0 novo logo depois do SOI.</summary>
    public static byte[] Definir(byte[] jpeg, int dpi)
    {
        // Data that does not begin with the JPEG start-of-image marker is returned as it is.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return jpeg;

        // Density is stored as a big-endian 16-bit value: 300 gives hi 1 and lo 44 (256 + 44).
        var hi = (byte)(dpi >> 8);
        var lo = (byte)(dpi & 0xFF);

        // Requires an APP0 marker right after SOI and the identifier JFIF plus a zero byte at
        // offsets 6 to 10; the length check guarantees that offsets up to 17 exist.
        bool TemJfif() => jpeg.Length > 18 && jpeg[2] == 0xFF && jpeg[3] == 0xE0 &&
                          jpeg[6] == 'J' && jpeg[7] == 'F' && jpeg[8] == 'I' && jpeg[9] == 'F' && jpeg[10] == 0;

        if (TemJfif())
        {
            // Mantém o JFIF que a lib já escreveu e só corrige as unidades e a densidade, no mesmo lugar.
            var clone = (byte[])jpeg.Clone();
            // In the JFIF layout, offset 13 holds the units (1 means dots per inch), and offsets
            // 14–15 and 16–17 hold the horizontal and vertical densities.
            clone[13] = 1;
            clone[14] = hi; clone[15] = lo;
            clone[16] = hi; clone[17] = lo;
            return clone;
        }

        // APP0/JFIF novinho, logo depois do SOI (0, 0 no fim = sem miniatura).
        byte[] app0 = [0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 0x01, 0x01, hi, lo, hi, lo, 0, 0];

        // The result is 18 bytes longer: SOI, then the new segment, then everything that followed
        // the original SOI.
        var novo = new byte[jpeg.Length + app0.Length];
        novo[0] = 0xFF; novo[1] = 0xD8;
        Buffer.BlockCopy(app0, 0, novo, 2, app0.Length);
        Buffer.BlockCopy(jpeg, 2, novo, 2 + app0.Length, jpeg.Length - 2);
        return novo;
    }

    /// <summary>O DPI gravado no cabeçalho, ou 0 se o arquivo não tem JFIF com unidades por polegada.</summary>
    public static int Ler(byte[] jpeg) =>
        jpeg.Length > 18 && jpeg[2] == 0xFF && jpeg[3] == 0xE0 && jpeg[6] == 'J' && jpeg[13] == 1
            ? (jpeg[14] << 8) | jpeg[15]
            : 0;
}
