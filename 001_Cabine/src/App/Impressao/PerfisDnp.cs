using System.Collections.Concurrent;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Perfis (DEVMODE) da impressora DNP: passa a configuração pelo driver dela, liga ou desliga o corte de 2
/// polegadas e guarda o perfil pelo driver da fila.
/// </summary>
internal static class PerfisDnp
{
    public const string Tirinha = "tirinha";
    public const string Padrao = "padrao";

    private const int DmOutBuffer = 2; // grava o perfil na saída
    private const int DmInPrompt = 4; // mostra a janela de configuração da impressora
    private const int DmInBuffer = 8; // usa o perfil recebido

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterDefaults
    {
        public IntPtr DataType;
        public IntPtr DevMode;
        public uint DesiredAccess;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nome, out IntPtr handle, ref PrinterDefaults padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(IntPtr janela, IntPtr impressora, string nome,
        IntPtr saida, IntPtr entrada, int modo);

    /// <summary>O perfil que a impressora monta para a configuração informada. Com a janela aberta, quem pede
    /// é a própria impressora: o que foi escolhido nela volta aqui.</summary>
    public static byte[]? PassarPeloDriver(IntPtr janela, string fila, byte[] entrada, bool mostrarJanela = false)
    {
        var padroes = new PrinterDefaults { DesiredAccess = 8 }; // 8 = acesso de uso da impressora
        if (!OpenPrinter(fila, out var handle, ref padroes))
        {
            Log.Aviso($"Não abriu a impressora {fila} (erro {Marshal.GetLastWin32Error()}).");
            return null;
        }
        var entradaPtr = IntPtr.Zero;
        var saidaPtr = IntPtr.Zero;
        try
        {
            var tamanho = DocumentProperties(janela, handle, fila, IntPtr.Zero, IntPtr.Zero, 0);
            if (tamanho <= 0) return null;

            saidaPtr = Marshal.AllocHGlobal(Math.Max(tamanho, entrada.Length));
            entradaPtr = Marshal.AllocHGlobal(Math.Max(tamanho, entrada.Length));
            Marshal.Copy(entrada, 0, entradaPtr, entrada.Length);

            var modo = DmInBuffer | DmOutBuffer | (mostrarJanela ? DmInPrompt : 0);
            if (DocumentProperties(janela, handle, fila, saidaPtr, entradaPtr, modo) != 1) return null;

            // tamanho do perfil mais o dos dados do driver que vêm depois dele
            var antes = (ushort)Marshal.ReadInt16(saidaPtr, 68);
            var depois = (ushort)Marshal.ReadInt16(saidaPtr, 70);
            var resultado = new byte[antes + depois];
            Marshal.Copy(saidaPtr, resultado, 0, resultado.Length);
            return resultado;
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao passar a configuração pelo driver da DNP.", ex);
            return null;
        }
        finally
        {
            if (entradaPtr != IntPtr.Zero) Marshal.FreeHGlobal(entradaPtr);
            if (saidaPtr != IntPtr.Zero) Marshal.FreeHGlobal(saidaPtr);
            ClosePrinter(handle);
        }
    }

    /// <summary>Liga ou desliga o corte de 2 polegadas no perfil do driver DNP.</summary>
    public static byte[] AjustarCorteDnp(byte[] devMode, bool corteDuasPolegadas, out bool ajustado)
    {
        ajustado = false;
        var resultado = (byte[])devMode.Clone();
        if (resultado.Length < 72) return resultado;

        // área dos dados do driver: procura o bloco do próprio driver (marca "TFSM" e o tamanho dele em 124)
        var inicio = BitConverter.ToUInt16(resultado, 68);
        for (ushort atual = inicio; atual + 124 <= resultado.Length; atual = (ushort)(atual + 4))
        {
            if (BitConverter.ToInt32(resultado, atual) != 124) continue;
            if (resultado[atual + 4] != 0x54 || resultado[atual + 5] != 0x46 || resultado[atual + 6] != 0x53
                || resultado[atual + 7] != 0x4D) continue; // "TFSM"

            // grava 7 no campo em +112 e liga (1) ou desliga (0) o corte de 2 polegadas em +120
            BitConverter.GetBytes(7).CopyTo(resultado, atual + 112);
            BitConverter.GetBytes(corteDuasPolegadas ? 1 : 0).CopyTo(resultado, atual + 120);
            ajustado = true;
            break;
        }
        return resultado;
    }

    /// <summary>Chave do perfil guardado: o nome do driver da fila e o tipo (só o tipo, se o driver não
    /// tiver nome).</summary>
    public static string Chave(PrintQueue fila, string tipo)
    {
        var driver = ServicoImpressao.NomeDriver(fila);
        return string.IsNullOrWhiteSpace(driver) ? tipo : $"{driver}|{tipo}";
    }

    /// <summary>O perfil guardado que serve para esta fila: pela chave antiga ou pela do driver. Nenhum
    /// compatível, volta nulo (a configuração automática).</summary>
    public static string? Guardada(ConfigCabine config, PrintQueue fila, string tipo)
    {
        var antiga = config.PerfisDnp.GetValueOrDefault(tipo);
        if (Compativel(fila, antiga)) return antiga;

        var doDriver = config.PerfisDnp.GetValueOrDefault(Chave(fila, tipo));
        if (Compativel(fila, doDriver)) return doDriver;

        if (!string.IsNullOrWhiteSpace(antiga) || !string.IsNullOrWhiteSpace(doDriver))
            Log.Aviso($"A configuração guardada (\"{tipo}\") é de outro driver ou versão; usando a automática para {fila.FullName}.");
        return null;
    }

    /// <summary>Guarda o perfil da impressora pela chave antiga e pela do driver.</summary>
    public static void Guardar(ConfigCabine config, PrintQueue fila, string tipo, string valor)
    {
        config.PerfisDnp[tipo] = valor; // chave antiga, só pelo tipo
        config.PerfisDnp[Chave(fila, tipo)] = valor;
    }

    /// <summary>Resumo legível da configuração que o programa prepara ao imprimir na DNP, para a tela de
    /// Impressora mostrar o que está guardado.</summary>
    public static string Descrever(PrintQueue fila, string? guardada)
    {
        if (!string.IsNullOrWhiteSpace(guardada) && !Compativel(fila, guardada))
            return "automática (a guardada é de outra impressora ou driver)";
        var ticket = Ticket(fila, guardada);
        if (ticket is null) return "automática (o programa prepara a impressora sozinho)";

        var corte = Corte(ticket) switch
        {
            "CUT_2INCH" => "2inch cut LIGADO",
            "CUT_STANDARD" => "sem 2inch cut",
            null => "corte escolhido na janela da impressora",
            var outro => outro,
        };
        return "guardada: " + DescreverPapel(ticket) + ", " + corte;
    }

    /// <summary>Descreve o tamanho de papel do ticket, para a tela mostrar qual papel ele carrega e se é o
    /// certo.</summary>
    public static string DescreverPapel(PrintTicket ticket)
    {
        var media = ticket.PageMediaSize;
        if (media is null || !media.Width.HasValue || !media.Height.HasValue)
            return "Papel: tamanho não informado pelo driver";
        // dpx → mm: 1 dpx = 1/96 pol = 25,4/96 mm.
        var larguraMm = media.Width.Value / 96.0 * 25.4;
        var alturaMm = media.Height.Value / 96.0 * 25.4;
        var nome = NomePapel(ticket);
        var rotulo = string.IsNullOrEmpty(nome) ? "" : $"({nome}) ";
        return PapelCerto(ticket)
            ? $"Papel: {rotulo}{larguraMm:0} x {alturaMm:0} mm - correto"
            : $"Papel errado: {rotulo}{larguraMm:0} x {alturaMm:0} mm - o programa corrige na hora de imprimir";
    }

    /// <summary>O papel que o ticket escolhe, como o driver o chama.</summary>
    public static string? NomePapel(PrintTicket ticket)
    {
        try
        {
            using var xml = ticket.GetXmlStream();
            var papel = XDocument.Load(xml).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Feature"
                    && ((string?)e.Attribute("name") ?? "").EndsWith(":PageMediaSize", StringComparison.Ordinal));
            var escolhido = papel?.Elements().FirstOrDefault(e => e.Name.LocalName == "Option");
            var nome = (string?)escolhido?.Attribute("name");
            return nome is null ? null : nome[(nome.IndexOf(':') + 1)..];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>O papel que o ticket pede é o 15x10 inteiro (não dividido)? Sem tamanho informado, vale
    /// como certo.</summary>
    public static bool PapelCerto(PrintTicket ticket)
    {
        if (OpcoesDriver.EhDividido(NomePapel(ticket), null)) return false;
        var media = ticket.PageMediaSize;
        if (media?.Width is { } w && media.Height is { } h)
            return OpcoesDriver.Em15x10(w / 96.0 * 25.4, h / 96.0 * 25.4);
        return true;
    }

    /// <summary>O perfil guardado foi montado pelo mesmo driver desta fila? Sem como conferir, vale como
    /// compatível.</summary>
    public static bool Compativel(PrintQueue fila, string? guardada)
    {
        if (string.IsNullOrWhiteSpace(guardada)) return false;
        byte[] bruto;
        try { bruto = Convert.FromBase64String(guardada); }
        catch (FormatException) { return false; }
        if (bruto.Length < 72) return false;

        var referencia = Referencia(fila);
        if (referencia is null) return true; // sem como conferir: confia no que o próprio driver gravou
        return BitConverter.ToUInt16(bruto, 66) == referencia.Value.Item1
            && BitConverter.ToUInt16(bruto, 70) == referencia.Value.Item2; // versão e dados do driver
    }

    private static readonly ConcurrentDictionary<string, (ushort, ushort)> Referencias = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Versão e tamanho dos dados do driver, pelo perfil que o próprio driver monta hoje (uma vez
    /// por fila e driver).</summary>
    private static (ushort Versao, ushort TamanhoDados)? Referencia(PrintQueue fila)
    {
        var chave = fila.Name + "|" + ServicoImpressao.NomeDriver(fila);
        if (Referencias.TryGetValue(chave, out var atual)) return atual;

        try
        {
            using var conversor = new PrintTicketConverter(fila.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
            var bruto = conversor.ConvertPrintTicketToDevMode(
                fila.UserPrintTicket ?? fila.DefaultPrintTicket, BaseDevModeType.UserDefault);
            if (bruto.Length < 72) return null;
            var referencia = (BitConverter.ToUInt16(bruto, 66), BitConverter.ToUInt16(bruto, 70));
            Referencias[chave] = referencia;
            return referencia;
        }
        catch (Exception ex)
        {
            Log.Aviso($"Não foi possível conferir a versão do driver da impressora {fila.FullName}.", ex);
            return null;
        }
    }

    /// <summary>Perfil para a impressora começar numa configuração conhecida: o guardado por este programa ou,
    /// na falta dele, o do ticket que o programa monta para a fila.</summary>
    public static byte[] Inicial(PrintQueue fila, string? guardada, bool tirinha)
    {
        if (!string.IsNullOrWhiteSpace(guardada))
        {
            try { return Convert.FromBase64String(guardada); }
            catch (FormatException) { /* guardado inválido: parte do padrão */ }
        }

        using var conversor = new PrintTicketConverter(fila.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
        return conversor.ConvertPrintTicketToDevMode(ServicoImpressao.CriarTicket(fila, tirinha), BaseDevModeType.UserDefault);
    }

    /// <summary>Ticket do perfil guardado, para descobrir qual corte ele pede.</summary>
    public static PrintTicket? Ticket(PrintQueue fila, string? guardada)
    {
        if (string.IsNullOrWhiteSpace(guardada)) return null;
        try
        {
            using var conversor = new PrintTicketConverter(fila.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
            return conversor.ConvertDevModeToPrintTicket(Convert.FromBase64String(guardada));
        }
        catch (Exception ex)
        {
            Log.Aviso("A configuração guardada da DNP não pôde ser usada; usando a montada pelo programa.", ex);
            return null;
        }
    }

    /// <summary>O corte que o ticket pede ("CUT_2INCH", "CUT_STANDARD"), para decidir o rótulo da saída.</summary>
    public static string? Corte(PrintTicket ticket)
    {
        using var xml = ticket.GetXmlStream();
        var cortador = XDocument.Load(xml).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Feature"
                && ((string?)e.Attribute("name") ?? "").EndsWith(":DocumentCUTTERCONTROL", StringComparison.Ordinal));
        var escolhido = cortador?.Elements().FirstOrDefault(e => e.Name.LocalName == "Option");
        var nome = (string?)escolhido?.Attribute("name");
        return nome is null ? null : nome[(nome.IndexOf(':') + 1)..];
    }
}
