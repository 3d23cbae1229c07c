/*
 * Feeds hand-built PTP payloads to the device-info parser and to the JPEG finder. Two helpers
 * encode the payload primitives: a length-prefixed UTF-16 string and a count-prefixed array of
 * 16-bit codes. InfoDispositivo chains them into a whole GetDeviceInfo dataset, which the parsing
 * tests read both complete and truncated. The JPEG test embeds a real encoded image between stray
 * bytes.
 */
using System.Text;
using Cabine.Core.Camera;
using SkiaSharp;

namespace Cabine.Tests.Camera;

public class PtpTests
{
    /// <summary>
    /// A PTP string is one byte holding the character count including the terminating NUL, followed
    /// by UTF-16LE code units. For example, "1.10" gives a count of 5 followed by 10 bytes, 11
    /// bytes in all.
    /// </summary>
    private static byte[] Texto(string s) => [(byte)(s.Length + 1), .. Encoding.Unicode.GetBytes(s + "\0")];

    /// <summary>
    /// A PTP array is a 32-bit element count followed by each 16-bit code in machine byte order, so
    /// three codes take 4 + 6 = 10 bytes.
    /// </summary>
    private static byte[] Lista(params ushort[] codigos) => [.. BitConverter.GetBytes((uint)codigos.Length), .. codigos.SelectMany(BitConverter.GetBytes)];

    /// <summary>GetDeviceInfo como a ISO 15740 descreve.</summary>
    private static byte[] InfoDispositivo() =>
    [
        .. BitConverter.GetBytes((ushort)100), .. BitConverter.GetBytes(InfoPtp.ExtensaoNikon), .. BitConverter.GetBytes((ushort)100),
        .. Texto("microsoft.com: 1.0"), .. BitConverter.GetBytes((ushort)0),
        .. Lista(Ptp.ObterInfoDispositivo, Ptp.ObterObjeto, 0x90C7), .. Lista(Ptp.EventoObjetoNovo),
        .. Lista(0x5001, 0xD1A2), .. Lista(), .. Lista(Ptp.FormatoJpeg),
        .. Texto("Nikon Corporation"), .. Texto("Z 6_2"), .. Texto("1.10"), .. Texto("3001234"),
    ];

    [Fact]
    public void InfoDoDispositivoDaFabricanteModeloComandosEPropriedades()
    {
        var info = InfoPtp.Ler(InfoDispositivo());
        Assert.Equal((InfoPtp.ExtensaoNikon, "Nikon Corporation", "Z 6_2", "1.10"), (info.Extensao, info.Fabricante, info.Modelo, info.Versao));
        // The codes are sorted before comparing, so the test does not depend on the order in which
        // the parser stores them.
        Assert.Equal<ushort>([Ptp.ObterInfoDispositivo, Ptp.ObterObjeto, 0x90C7], info.Comandos.Order());
        Assert.Equal<ushort>([0x5001, 0xD1A2], info.Propriedades.Order());
    }

    [Fact]
    public void PacoteCortadoNaoQuebraALeitura()
    {
        // The slice below removes 11 + 17 + 4 = 32 bytes: the two trailing strings plus 4 bytes of
        // the 13-byte model string.
        var dados = InfoDispositivo();
        // Corta no meio do texto do modelo: o que falta vem vazio.
        var cortado = InfoPtp.Ler(dados[..(dados.Length - Texto("1.10").Length - Texto("3001234").Length - 4)]);
        Assert.Equal(("Nikon Corporation", "", ""), (cortado.Fabricante, cortado.Modelo, cortado.Versao));
        // An empty buffer also parses without throwing and yields an empty model and no commands.
        Assert.Equal(("", 0), (InfoPtp.Ler([]).Modelo, InfoPtp.Ler([]).Comandos.Count));
    }

    [Fact]
    public void AchaOJpegDentroDoPacote()
    {
        var jpeg = Desenho.Jpeg(8, 8, SKColors.Red);
        // The image starts at offset 4, after a lone start marker at offset 1, and is followed by
        // extra bytes. The finder must return exactly the encoded image, byte for byte.
        byte[] pacote = [1, 0xFF, 0xD8, 0, .. jpeg, 0xFF, 0x00, 7];

        var achado = Ptp.AcharJpeg(pacote);
        Assert.Equal(jpeg, achado);
        // Starting the search at offset 5 skips past the image's own start marker at offset 4, so
        // nothing is found.
        Assert.Null(Ptp.AcharJpeg(pacote, 5));
        // Bare start and end markers with only two bytes between them are not reported as an
        // image.
        Assert.Null(Ptp.AcharJpeg([0xFF, 0xD8, 0x00, 0xFF, 0xD9]));
    }
}
