/*
 * Lists the printer devices that Windows currently reports as present through SetupAPI. It keeps
 * only those whose instance id starts with USBPRINT\ and ends in a USB port name. Presentes opens
 * a device list for the printer class and walks it by index until enumeration fails. It reads each
 * instance id and maps the port to the full id. The list handle is released in finally, and any
 * exception is logged as a warning, with whatever was collected so far still returned.
 */
using System.Runtime.InteropServices;
using System.Text;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Quais impressoras estão com o cabo USB ligado AGORA, lidas da lista de aparelhos
/// presentes que o Windows mantém (SetupAPI).
/// </summary>
internal static class PortasUsb
{
    // A classe GUID do Windows que agrupa os aparelhos de impressora.
    private static readonly Guid ClasseImpressora = new("4d36e979-e325-11ce-bfc1-08002be10318");

    private const int DigcfPresent = 2;

    /// <summary>
    /// Sequential layout matches the native SP_DEVINFO_DATA, whose CbSize must hold the marshaled
    /// struct size before enumeration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public int CbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        ref Guid classe, string? enumerador, IntPtr janela, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr lista, int indice, ref SpDevinfoData dados);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(
        IntPtr lista, ref SpDevinfoData dados, StringBuilder id, int tamanho, out int necessario);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr lista);

    /// <summary>
    /// Nome da porta USB -> identificador do aparelho, de cada impressora USB ligada
    /// agora. Sem nenhuma a resposta é uma lista vazia.
    /// </summary>
    public static Dictionary<string, string> Presentes()
    {
        // Keys ignore case, so "usb001" and "USB001" are the same port; a later device reporting
        // the same port overwrites the earlier entry.
        var encontradas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var classe = ClasseImpressora;
        var lista = IntPtr.Zero;
        try
        {
            // DIGCF_PRESENT (2) manda só os aparelhos ligados agora: sem ele viriam
            // também os que já foram ligados alguma vez e estão guardados no Windows.
            lista = SetupDiGetClassDevs(ref classe, null, IntPtr.Zero, DigcfPresent);
            // Both a null handle and -1 count as failure, which gives an empty dictionary; the
            // finally block then skips the destroy call.
            if (lista == IntPtr.Zero || lista == new IntPtr(-1)) return encontradas;

            var dados = new SpDevinfoData { CbSize = Marshal.SizeOf<SpDevinfoData>() };
            // The loop stops at the first index where SetupDiEnumDeviceInfo returns false, and the
            // same dados struct is reused on every pass.
            for (var i = 0; SetupDiEnumDeviceInfo(lista, i, ref dados); i++)
            {
                // If an id needs more than the 512 characters given here, the call fails and that
                // device is skipped by the continue.
                var id = new StringBuilder(512);
                if (!SetupDiGetDeviceInstanceId(lista, ref dados, id, id.Capacity, out _)) continue;

                var nome = id.ToString();
                if (!nome.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase)) continue;

                // O que vem depois do último '&' do identificador; só conta quando é o
                // nome de uma porta USB (p.ex. "USB001").
                var porta = nome[(nome.LastIndexOf('&') + 1)..];
                // For an id such as "USBPRINT\MODEL\7&1A2B&0&USB001" the text after the last '&'
                // is "USB001", which becomes the key.
                if (porta.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) encontradas[porta] = nome;
            }
        }
        catch (Exception excecao)
        {
            Log.Aviso("Não foi possível ler as impressoras ligadas no USB.", excecao);
        }
        finally
        {
            // Only a handle that passed the same validity test as above is destroyed.
            if (lista != IntPtr.Zero && lista != new IntPtr(-1)) SetupDiDestroyDeviceInfoList(lista);
        }

        return encontradas;
    }
}
