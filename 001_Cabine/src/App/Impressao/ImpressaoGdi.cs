/*
 * Prints one copy through the classic GDI path: a printer DC made with exactly the given DEVMODE
 * and one page holding the JPEG placed as ServicoImpressao.MontarPagina places it (centred, turned
 * to the page, at most its 300 dpi size, calibration applied). Every failing call throws, so the
 * caller counts the copy only when Imprimir returns.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.Core.Config;

namespace Cabine.App.Impressao;

/// <summary>Impressão clássica (GDI) de uma cópia, com o perfil (DEVMODE) escolhido.</summary>
internal static class ImpressaoGdi
{
    private const int LogPixelsX = 88, LogPixelsY = 90, PhysicalWidth = 110, PhysicalHeight = 111, PhysicalOffsetX = 112, PhysicalOffsetY = 113;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int CbSize;
        public string DocName;
        public string? Output, DataType;
        public int FwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int BiSize, BiWidth, BiHeight;
        public short BiPlanes, BiBitCount;
        public int BiCompression, BiSizeImage, BiXPelsPerMeter, BiYPelsPerMeter, BiClrUsed, BiClrImportant;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateDC(string? driver, string fila, string? saida, byte[] devMode);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDoc(IntPtr dc, ref DocInfo documento);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int AbortDoc(IntPtr dc);
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr dc, int indice);
    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr dc, int modo);
    [DllImport("gdi32.dll")]
    private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr anterior);
    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StretchDIBits(IntPtr dc, int x, int y, int largura, int altura, int xOrigem, int yOrigem,
        int larguraOrigem, int alturaOrigem, byte[] pixels, ref BitmapInfoHeader cabecalho, uint uso, uint operacao);

    /// <summary>Imprime uma cópia e só volta depois que o Windows aceitou o trabalho; lança exceção se falhar.</summary>
    public static void Imprimir(string fila, byte[] devMode, byte[] jpeg, string nome, CalibracaoImpressora? calibracao = null)
    {
        var dc = CreateDC(null, fila, null, devMode);
        if (dc == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Não foi possível abrir a impressora {fila} pela GDI.");
        var aberto = false;
        try
        {
            var documento = new DocInfo { CbSize = Marshal.SizeOf<DocInfo>(), DocName = nome };
            Conferir(StartDoc(dc, ref documento), "começar o trabalho");
            aberto = true;
            Conferir(StartPage(dc), "começar a página");
            Desenhar(dc, jpeg, calibracao ?? new CalibracaoImpressora());
            Conferir(EndPage(dc), "terminar a página");
            aberto = false;
            Conferir(EndDoc(dc), "entregar o trabalho");
        }
        catch
        {
            if (aberto) AbortDoc(dc);
            throw;
        }
        finally { DeleteDC(dc); }
    }

    private static void Conferir(int resultado, string etapa)
    {
        if (resultado <= 0) throw new Win32Exception(Marshal.GetLastWin32Error(), $"A impressão clássica falhou ao {etapa}.");
    }

    private static void Desenhar(IntPtr dc, byte[] jpeg, CalibracaoImpressora calibracao)
    {
        BitmapSource imagem = BitmapFrame.Create(new MemoryStream(jpeg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // A página do perfil em pontos da impressora; a GDI desenha a partir da margem física.
        int dpiX = GetDeviceCaps(dc, LogPixelsX), dpiY = GetDeviceCaps(dc, LogPixelsY);
        double largura = GetDeviceCaps(dc, PhysicalWidth), altura = GetDeviceCaps(dc, PhysicalHeight);
        // Foto e página em orientações diferentes: a foto gira 90°, como em MontarPagina.
        if (imagem.PixelWidth < imagem.PixelHeight != largura < altura)
            imagem = new TransformedBitmap(imagem, new RotateTransform(90));
        var bgr = new FormatConvertedBitmap(imagem, PixelFormats.Bgr32, null, 0);
        int w = bgr.PixelWidth, h = bgr.PixelHeight;
        var pixels = new byte[w * h * 4];
        bgr.CopyPixels(pixels, w * 4, 0);

        // Tamanho real da foto a 300 dpi, sem passar da página; depois a escala (%) e o deslocamento (mm).
        var escala = calibracao.Escala / 100.0;
        var desenhoW = Math.Min(largura, w / 300.0 * dpiX) * escala;
        var desenhoA = Math.Min(altura, h / 300.0 * dpiY) * escala;
        var x = largura / 2 + calibracao.DeslocamentoXmm / 25.4 * dpiX - desenhoW / 2 - GetDeviceCaps(dc, PhysicalOffsetX);
        var y = altura / 2 + calibracao.DeslocamentoYmm / 25.4 * dpiY - desenhoA / 2 - GetDeviceCaps(dc, PhysicalOffsetY);

        // Altura negativa: as linhas vêm de cima para baixo, como CopyPixels as entrega.
        var cabecalho = new BitmapInfoHeader { BiSize = Marshal.SizeOf<BitmapInfoHeader>(), BiWidth = w, BiHeight = -h, BiPlanes = 1, BiBitCount = 32 };
        SetStretchBltMode(dc, 4); // HALFTONE
        SetBrushOrgEx(dc, 0, 0, IntPtr.Zero);
        if (StretchDIBits(dc, (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(desenhoW), (int)Math.Round(desenhoA),
                0, 0, w, h, pixels, ref cabecalho, 0, 0x00CC0020) <= 0) // DIB_RGB_COLORS, SRCCOPY
            throw new Win32Exception(Marshal.GetLastWin32Error(), "A impressão clássica não desenhou a foto.");
    }
}
