using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Impressao;

/// <summary>
/// Confere se o corte de 2 polegadas está aplicado de verdade, sem imprimir papel.
///
/// O que ele faz: cria trabalhos inócuos na cópia offline da DNP, espera a fila montar
/// cada um, copia o arquivo dela e vê onde entra o DEVMODE e o sinal do corte. O arquivo
/// de cada trabalho vai para a pasta de diagnósticos; um resumo em texto vai também para
/// o assistente.
/// </summary>
internal static class VerificacaoCorte
{
    public static string Executar(string pasta, string jpeg, string? perfilTirinha = null)
    {
        Directory.CreateDirectory(pasta);
        var linhas = new List<string>();
        void anotar(string linha) { linhas.Add(linha); Log.Info("Verificação do corte: " + linha); }

        using var servidor = new LocalPrintServer();
        var filas = servidor.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local }).ToList();

        // só a cópia offline: a verificação não pode correr o risco de imprimir papel
        var offline = filas.FirstOrDefault(f =>
            (f.QueueDriver?.Name ?? "").Contains("DS-RX1", StringComparison.OrdinalIgnoreCase) &&
            ReparoImpressora.TrabalhaOffline(f.Name) == true);
        if (offline == null)
        {
            anotar("Nenhuma cópia da DNP marcada offline: verificação cancelada para não imprimir.");
            foreach (var f in filas) f.Dispose();
            return Salvar(pasta, linhas);
        }
        anotar($"Fila usada (offline, não imprime): {offline.FullName}, porta {offline.QueuePort?.Name}, XPS nativo: {offline.IsXpsDevice}.");

        var ticketCorte = ServicoImpressao.CriarTicket(offline, corteDuasPolegadas: true);
        var ticketPadrao = ServicoImpressao.CriarTicket(offline, corteDuasPolegadas: false);

        // o corte mexe em bytes ESPECÍFICOS do DEVMODE: são essas posições que se procuram
        // depois nos trabalhos
        using var converter = new PrintTicketConverter(offline.Name, PrintTicketConverter.MaxPrintSchemaVersion);
        byte[] dm2 = converter.ConvertPrintTicketToDevMode(ticketCorte, BaseDevModeType.UserDefault);
        byte[] dmPadrao = converter.ConvertPrintTicketToDevMode(ticketPadrao, BaseDevModeType.UserDefault);
        var diferencas = Enumerable.Range(0, Math.Min(dm2.Length, dmPadrao.Length))
            .Where(i => dm2[i] != dmPadrao[i]).ToList();
        File.WriteAllBytes(Path.Combine(pasta, "dm_2polegadas.bin"), dm2);

        // o que o driver faz com cada configuração: quantos bytes ele muda ao processá-la
        foreach (var (nome, dm) in new[] { ("2 polegadas", dm2), ("padrão", dmPadrao) })
        {
            var processada = PerfisDnp.PassarPeloDriver(IntPtr.Zero, offline.Name, dm);
            if (processada == null) { anotar($"Driver não processou a configuração {nome}."); continue; }
            File.WriteAllBytes(Path.Combine(pasta, "dm_driver_" + (nome == "padrão" ? "padrao" : "2pol") + ".bin"), processada);
            var mudou = Enumerable.Range(0, Math.Min(processada.Length, dm.Length)).Where(i => processada[i] != dm[i]).ToList();
            anotar($"Driver processou {nome}: {processada.Length} bytes, mudou {mudou.Count} byte(s) (posições {string.Join(", ", mudou.Take(30))}).");
        }
        File.WriteAllBytes(Path.Combine(pasta, "dm_padrao.bin"), dmPadrao);
        anotar($"DEVMODE de referência: {dm2.Length} bytes; o corte muda {diferencas.Count} byte(s) (posições {string.Join(", ", diferencas.Take(12))}).");
        if (diferencas.Count == 0)
        {
            anotar("O driver não muda nada no DEVMODE com o corte: não dá para conferir por aqui.");
            foreach (var f in filas) f.Dispose();
            return Salvar(pasta, linhas);
        }

        // as cópias que imprimem de verdade, se existirem, recebem o corte como padrão
        // durante esta conferência e o padrão delas volta para o que estava no fim
        var dePapel = filas.FirstOrDefault(f => f != offline &&
            (f.QueueDriver?.Name ?? "").Contains("DS-RX1", StringComparison.OrdinalIgnoreCase));
        if (dePapel == null)
            anotar("Nenhuma DNP ligada além da cópia offline: teste do padrão da impressora pulado.");
        else
        {
            PrintQueue? ligada = null;
            PrintTicket? original = null;
            try
            {
                ligada = new PrintQueue(servidor, dePapel.Name);
                // o padrão que estava valendo ANTES desta verificação, para voltar no fim
                try
                {
                    using var stream = new MemoryStream();
                    using (var xml = ligada.UserPrintTicket?.GetXmlStream()) xml?.CopyTo(stream);
                    if (stream.Length > 0) { stream.Position = 0; original = new PrintTicket(stream); }
                }
                catch (Exception ex) { anotar($"Não foi possível guardar o padrão original da {ligada.FullName}: {ex.Message}"); }
                // grava como padrão cada um dos cortes e confere lendo de volta
                foreach (var (nome, opcao) in new[] { ("2 polegadas", "CUT_2INCH"), ("padrão", "CUT_STANDARD") })
                {
                    try
                    {
                        bool gravado = ServicoImpressao.AplicarComoPadrao(ligada, ServicoImpressao.CriarTicket(ligada, opcao == "CUT_2INCH"));
                        using var lida = new PrintQueue(servidor, ligada.Name);
                        using var xml = lida.UserPrintTicket?.GetXmlStream();
                        bool conferido = xml != null && new StreamReader(xml).ReadToEnd().Contains(opcao, StringComparison.Ordinal);
                        anotar($"Padrão da {ligada.FullName} com corte {nome}: {(gravado && conferido ? "gravado e conferido" : "FALHOU")}.");
                    }
                    catch (Exception ex) { anotar($"Padrão da {ligada.FullName} com corte {nome}: FALHOU ({ex.Message})."); }
                }
            }
            catch (Exception ex) { anotar("Teste do padrão da impressora interrompido: " + ex.Message); }
            finally
            {
                RestaurarPadrao(servidor, ligada, original, anotar);
                ligada?.Dispose();
            }
        }

        // a configuração guardada pela janela da DNP, se houver, entra como mais dois testes
        var calibracao = new CalibracaoImpressora();
        var jpegTeste = File.ReadAllBytes(jpeg);
        var ids = new List<int>();
        try
        {
            var janela = PerfisDnp.Ticket(offline, perfilTirinha);
            anotar(janela == null
                ? "Sem configuração guardada pela janela da DNP."
                : "Configuração guardada pela janela: corte " + PerfisDnp.Corte(janela) + ".");
            var testes = new List<(string, int)>
            {
                ("Cabine verificacao PAGINA", 0),   // via PrintTicket na página
                ("Cabine verificacao TODOS", 1),    // via WritingPrintTicketRequired (todas)
                ("Cabine verificacao TRABALHO", 2), // via WritingPrintTicketRequired (trabalho)
            };
            if (janela != null) testes.Add(("Cabine verificacao JANELA", 3)); // DEVMODE da janela
            if (janela != null) testes.Add(("Cabine verificacao GDI", 4));    // impressão direta pela GDI
            foreach (var (arquivo, metodo) in testes)
            {
                var antes = IdsDaFila(offline.Name);
                var visual = ServicoImpressao.MontarPagina(jpegTeste, offline, ticketCorte, calibracao);
                offline.CurrentJobSettings.Description = arquivo;
                if (metodo == 4)
                    ImpressaoGdi.Imprimir(offline.Name, Convert.FromBase64String(perfilTirinha!), jpegTeste, arquivo);
                else if (metodo == 3)
                {
                    offline.CurrentJobSettings.CurrentPrintTicket = janela;
                    ServicoImpressao.Escrever(PrintQueue.CreateXpsDocumentWriter(offline),
                        ServicoImpressao.MontarPagina(jpegTeste, offline, janela, calibracao), janela!);
                }
                else if (metodo == 1)
                {
                    offline.CurrentJobSettings.CurrentPrintTicket = ticketCorte;
                    var writer = PrintQueue.CreateXpsDocumentWriter(offline);
                    writer.WritingPrintTicketRequired += (_, e) => e.CurrentPrintTicket = ticketCorte;
                    writer.Write(visual);
                }
                else if (metodo == 2)
                {
                    var writer = PrintQueue.CreateXpsDocumentWriter(offline);
                    writer.WritingPrintTicketRequired += (_, e) =>
                    {
                        if (e.CurrentPrintTicketLevel == System.Windows.Xps.Serialization.PrintTicketLevel.FixedDocumentSequencePrintTicket)
                            e.CurrentPrintTicket = ticketCorte;
                    };
                    writer.Write(visual);
                }
                else
                    PrintQueue.CreateXpsDocumentWriter(offline).Write(visual, ticketCorte);
                Thread.Sleep(1500);   // a fila monta o arquivo de spool depois de recebido

                // o trabalho que este teste pôs na fila: o que apareceu entre antes e depois
                var depois = IdsDaFila(offline.Name);
                int id = depois.Except(antes).FirstOrDefault();
                if (id == 0) { anotar(arquivo + ": o trabalho não apareceu na fila."); continue; }
                ids.Add(id);

                // a configuração que o spooler anotou no próprio trabalho
                var dmTrabalho = DevModeDoTrabalho(offline.Name, id);
                if (dmTrabalho == null) { anotar($"{arquivo}: não foi possível ler a configuração do trabalho {id}."); continue; }
                anotar($"{arquivo} (trabalho {id}): configuração do trabalho = {Descrever(dmTrabalho, 0, diferencas, dm2, dmPadrao)}.");

                // o arquivo que o trabalho acabou de montar na fila
                var bytes = LerSpool(offline.Name, id);
                if (bytes == null) { anotar(arquivo + ": não foi possível ler o arquivo do trabalho."); continue; }
                File.WriteAllBytes(Path.Combine(pasta, $"spool_{metodo}.bin"), bytes);
                var chave = Encoding.Unicode.GetBytes(offline.Name);
                var onde = new List<string>();
                // a lista de opções que segue a última configuração no arquivo
                int at = bytes.AsSpan().LastIndexOf(chave);
                if (at >= 0)
                {
                    // Nothing follows a name that ends less than 836 bytes before the end: the list is empty.
                    var opts = at + 836 <= bytes.Length ? Encoding.ASCII.GetString(bytes, at + 836, Math.Min(400, bytes.Length - at - 836)).Replace('\0', '|') : "";
                    anotar($"{arquivo}: lista de opções no trabalho: " + (opts.Contains("CUT", StringComparison.Ordinal) ? opts[..Math.Min(opts.Length, 400)] : "VAZIA"));
                    if (at + 74 < bytes.Length) anotar($"{arquivo}: marcação do formulário (byte 74) = 0x{bytes[at + 74]:X2}.");
                }
                for (int p = 0; p + chave.Length < bytes.Length; p++)
                    if (bytes.AsSpan(p, chave.Length).SequenceEqual(chave) && p + 72 < bytes.Length)
                    {
                        // o cabeçalho do DEVMODE nesta posição tem de bater com o corte
                        if (BitConverter.ToUInt16(bytes, p + 68) == BitConverter.ToUInt16(dm2, 68))
                            onde.Add($"posição {p}: {Descrever(bytes, p, diferencas, dm2, dmPadrao)}");
                    }
                anotar($"{arquivo}: arquivo do trabalho com {bytes.Length} bytes, {onde.Count} configuração(ões) dentro: {string.Join("; ", onde)}.");
            }
        }
        finally
        {
            // a cópia offline não imprime, mas cada trabalho desta conferência fica na fila:
            // apaga os que ela criou, para não ficar trabalho fantasma parado
            foreach (var id in ids)
            {
                try
                {
                    using var q = new PrintQueue(servidor, offline.Name, PrintSystemDesiredAccess.UsePrinter);
                    using var job = q.GetJob(id);
                    job.Cancel();
                    anotar($"Trabalho de teste {id} apagado da fila (não foi impresso).");
                }
                catch (Exception ex) { anotar($"ATENÇÃO: não consegui apagar o trabalho de teste {id}: {ex.Message}"); }
            }
            foreach (var f in filas) f.Dispose();
        }

        return Salvar(pasta, linhas);
    }

    /// <summary>Volta o padrão de corte da DNP ao que estava antes desta verificação.</summary>
    private static void RestaurarPadrao(LocalPrintServer servidor, PrintQueue? ligada, PrintTicket? original, Action<string> anotar)
    {
        if (ligada == null) return;
        try
        {
            // se o original já estava no corte de 2 polegadas, ele NÃO serve de volta:
            // volta o corte padrão
            bool semCorte = false;
            if (original != null)
            {
                using var xml = original.GetXmlStream();
                semCorte = !new StreamReader(xml).ReadToEnd().Contains("CUT_2INCH", StringComparison.Ordinal);
            }
            if (original != null && semCorte) ServicoImpressao.AplicarComoPadrao(ligada, original);
            else ServicoImpressao.AplicarComoPadrao(ligada, ServicoImpressao.CriarTicket(ligada, corteDuasPolegadas: false));
            using var conferido = new PrintQueue(servidor, ligada.Name);
            using var doAtual = conferido.UserPrintTicket?.GetXmlStream();
            var ficou = doAtual == null || new StreamReader(doAtual).ReadToEnd().Contains("CUT_2INCH", StringComparison.Ordinal);
            anotar(ficou ? "ATENÇÃO: a DNP ficou com corte de 2 polegadas, volte ao corte padrão no Windows." : "Padrão restaurado e conferido (sem corte de 2 polegadas).");
        }
        catch (Exception ex) { anotar("ATENÇÃO: não foi possível conferir o padrão da DNP (" + ex.Message + "). Confira no Windows se o corte está no padrão."); }
    }

    private static string Salvar(string pasta, List<string> linhas)
    {
        var texto = string.Join(Environment.NewLine, linhas);
        File.WriteAllText(Path.Combine(pasta, "verificacao_corte.txt"), texto, Encoding.UTF8);
        return texto;
    }

    /// <summary>Os ids dos trabalhos que estão na fila da impressora neste momento.</summary>
    private static List<int> IdsDaFila(string nome)
    {
        using var servidor = new LocalPrintServer();
        using var fila = new PrintQueue(servidor, nome);
        fila.Refresh();
        using var trabalhos = fila.GetPrintJobInfoCollection();
        return trabalhos.Select(t => t.JobIdentifier).ToList();
    }

    /// <summary>
    /// O arquivo de spool do trabalho, lido pela winspool.drv abrindo a fila como
    /// "fila,Job id".
    /// </summary>
    private static byte[]? LerSpool(string fila, int id)
    {
        var defs = new PrinterDefaults { DesiredAccess = 0 };
        if (!OpenPrinter($"{fila},Job {id}", out var destino, ref defs))
        {
            Log.Aviso($"Não abriu o trabalho {id} para leitura (erro {Marshal.GetLastWin32Error()}).");
            return null;
        }
        try
        {
            using var ms = new MemoryStream();
            var bloco = new byte[64 * 1024];
            while (ReadPrinter(destino, bloco, bloco.Length, out int lidos) && lidos > 0) ms.Write(bloco, 0, lidos);
            return ms.ToArray();
        }
        finally { ClosePrinter(destino); }
    }

    /// <summary>
    /// O DEVMODE que o SPOOLER anotou no trabalho, não o da impressora.
    /// </summary>
    private static byte[]? DevModeDoTrabalho(string fila, int id)
    {
        var defs = new PrinterDefaults { DesiredAccess = 8 }; // PRINTER_ACCESS_USE
        if (!OpenPrinter(fila, out var h, ref defs)) return null;
        try
        {
            GetJob(h, (uint)id, 2, IntPtr.Zero, 0, out uint preciso);
            if (preciso == 0) return null;
            var buf = Marshal.AllocHGlobal((int)preciso);
            try
            {
                if (!GetJob(h, (uint)id, 2, buf, preciso, out _)) return null;
                // pDevMode de JOB_INFO_2: o id (alinhado a ponteiro) e mais nove ponteiros antes dele
                var pDev = Marshal.ReadIntPtr(buf, IntPtr.Size + 9 * IntPtr.Size);
                if (pDev == IntPtr.Zero) return null;
                int tam = (ushort)Marshal.ReadInt16(pDev, 68) + (ushort)Marshal.ReadInt16(pDev, 70);
                var dm = new byte[tam];
                Marshal.Copy(pDev, dm, 0, tam);
                return dm;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>Diz o que está nas posições de DEVMODE que o corte mexe.</summary>
    private static string Descrever(byte[] d, int inicio, List<int> diferencas, byte[] dm2, byte[] dmPadrao)
    {
        bool bate(byte[] b, Func<int, bool> igual) => diferencas.All(i => inicio + i < b.Length && igual(i));
        if (bate(d, i => d[inicio + i] == dm2[i])) return "2 POLEGADAS";
        if (bate(d, i => d[inicio + i] == dmPadrao[i])) return "padrão";
        return "outro";
    }

    // --- spooler, via Win32 ----------------------------------------------------------

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nome, out IntPtr handle, ref PrinterDefaults padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJob(IntPtr handle, uint id, uint nivel, IntPtr buffer, uint tamanho, out uint necessario);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ReadPrinter(IntPtr handle, byte[] buffer, int tamanho, out int lidos);

    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterDefaults
    {
        public IntPtr DataType;
        public IntPtr DevMode;
        public uint DesiredAccess;
    }
}
