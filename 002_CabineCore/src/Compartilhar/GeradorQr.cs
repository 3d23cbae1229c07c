using QRCoder;

namespace Cabine.Core.Compartilhar;

/// <summary>QR code como PNG em memória.</summary>
public static class GeradorQr
{
    /// <summary>PNG do QR com margem, com o tamanho de módulo pedido em pixels.</summary>
    public static byte[] Png(string conteudo, int pixelsPorModulo = 20)
    {
        using var gerador = new QRCodeGenerator();
        using var dados = gerador.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(dados).GetGraphic(pixelsPorModulo);
    }
}
