using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Lê o estado real da impressora DNP pela biblioteca do próprio fabricante
/// (<c>cspstat-x64.dll</c>).
///
/// <para>Assinaturas do SDK (<c>app_printstatus.h</c>):
/// <code>
/// typedef int  (*fn_GetPrinterPortNum) (char *strbuff, int strbuffsize);
/// typedef int  (*fn_GetMediaCounter)  (long PortNum);
/// typedef unsigned int (*fn_GetStatus) (long PortNum);
/// typedef int (*fn_GetMedia) (int PortNum, char *PrinterMedia);
/// typedef int (*fn_GetSerialNo) (int PortNum, char *PrinterSN);
/// </code>
/// </para>
///
/// <para>As portas são descobertas com <c>GetPrinterPortNum</c> (ou informadas em
/// <c>CABINE_DNP_PORTAS</c>) e, depois, <c>GetMediaCounter</c>/<c>GetMedia</c>/
/// <c>GetSerialNo</c>/<c>GetStatus</c> são lidos por porta.</para>
/// </summary>
internal static class StatusDnp
{
    private static readonly object Trava = new();
    private static bool _tentou;
    private static IntPtr _biblioteca;
    private static string? _origem;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FnPortas(byte[] lista, int tamanho);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FnPorta(int porta);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint FnStatus(int porta);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FnTexto(int porta, IntPtr retorno);

    /// <summary>
    /// Pastas onde a biblioteca pode estar: a da instalação, a subpasta <c>dnp</c> e
    /// as do Hot Folder da DNP.
    /// </summary>
    public static IEnumerable<string> PastasCandidatas()
    {
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(AppContext.BaseDirectory, "dnp");
        yield return @"C:\DNP\HotFolderPrint\DLL";

        foreach (var raiz in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrEmpty(raiz))
            {
                continue;
            }

            yield return Path.Combine(raiz, "DNP", "HotFolderPrint", "DLL");
            yield return Path.Combine(raiz, "DNP", "HotFolder", "DLL");
        }
    }

    private static bool Carregar()
    {
        lock (Trava)
        {
            if (_tentou)
            {
                return _biblioteca != IntPtr.Zero;
            }

            _tentou = true;
            string[] nomes = ["cspstat-x64.dll", "CspStat.dll", "cspstat.dll"];

            foreach (var pasta in PastasCandidatas())
            {
                foreach (var nome in nomes)
                {
                    var arquivo = Path.Combine(pasta, nome);
                    if (!File.Exists(arquivo) || !NativeLibrary.TryLoad(arquivo, out _biblioteca))
                    {
                        continue;
                    }

                    _origem = arquivo;
                    Log.Info($"Biblioteca de status da DNP carregada: {arquivo}");
                    return true;
                }
            }

            Log.Info("Biblioteca de status da DNP (cspstat-x64.dll) não encontrada: "
                + "o papel restante é contado pelo programa.");
            return false;
        }
    }

    private static T? Funcao<T>(string nome) where T : Delegate
    {
        return NativeLibrary.TryGetExport(_biblioteca, nome, out var ponteiro)
            ? Marshal.GetDelegateForFunctionPointer<T>(ponteiro)
            : null;
    }

    /// <summary>
    /// Lê todas as portas qualificadas para DNP. Retorna lista vazia quando a
    /// biblioteca não está disponível — a contagem do programa continua valendo.
    /// </summary>
    public static List<LeituraDnp> Ler()
    {
        var leituras = new List<LeituraDnp>();

        try
        {
            if (!Carregar())
            {
                return leituras;
            }

            var fnPortas = Funcao<FnPortas>("GetPrinterPortNum");
            var fnRestantes = Funcao<FnPorta>("GetMediaCounter");
            var fnStatus = Funcao<FnStatus>("GetStatus");
            var fnMidia = Funcao<FnTexto>("GetMedia");
            var fnSerie = Funcao<FnTexto>("GetSerialNo");

            if (fnPortas is null || fnRestantes is null)
            {
                return leituras;
            }

            var lista = new byte[8192];
            var total = fnPortas(lista, lista.Length);
            Log.Info($"DNP: GetPrinterPortNum = {total}; início da lista: "
                + BitConverter.ToString(lista, 0, 48));

            // Portas informadas em CABINE_DNP_PORTAS vencem; sem elas, lemos as
            // portas que a biblioteca informou (no máximo 8).
            var informada = Environment.GetEnvironmentVariable("CABINE_DNP_PORTAS");
            var portas = !string.IsNullOrWhiteSpace(informada)
                ? informada.Split(',').Select(int.Parse).ToList()
                : Enumerable.Range(0, Math.Clamp(total, 0, 8)).ToList();

            foreach (var porta in portas)
            {
                leituras.Add(new LeituraDnp(
                    porta,
                    Restantes: fnRestantes(porta),
                    Midia: Texto(fnMidia, porta),
                    Serie: Texto(fnSerie, porta),
                    Status: fnStatus is null ? 0 : fnStatus(porta),
                    Origem: _origem ?? ""));
            }
        }
        catch (Exception erro)
        {
            Log.Aviso("Falha ao ler a DNP pela biblioteca de status.", erro);
        }

        return leituras;
    }

    /// <summary>
    /// Lê a DNP em um processo filho. Isso mantém a biblioteca completamente fora do
    /// processo do app e permite impor um limite real de tempo.
    /// </summary>
    public static async Task<LeituraDnp?> LerIsoladoAsync(string pastaDados)
    {
        var saida = Path.Combine(Path.GetTempPath(), $"cabine_status_dnp_{Environment.ProcessId}.json");

        try
        {
            File.Delete(saida);

            var arquivo = Environment.ProcessPath ?? "CabineFotos.exe";
            var info = new ProcessStartInfo(arquivo)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            info.ArgumentList.Add("--status-dnp");
            info.ArgumentList.Add("--saida");
            info.ArgumentList.Add(saida);
            info.ArgumentList.Add("--dados");
            info.ArgumentList.Add(pastaDados);

            using var processo = Process.Start(info);
            if (processo is null)
            {
                return null;
            }

            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                await processo.WaitForExitAsync(limite.Token);
            }
            catch (OperationCanceledException)
            {
                processo.Kill(entireProcessTree: true);
                Log.Aviso("Leitura da DNP demorou demais e foi cancelada.");
                return null;
            }

            if (!File.Exists(saida))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(saida);
            var leituras = System.Text.Json.JsonSerializer.Deserialize<List<LeituraDnp>>(json)
                ?.Where(l => l.Restantes >= 0)
                .ToList() ?? [];

            // Com mais de uma DNP lida não se sabe qual é a da cabine: usa-se a
            // contagem do programa. Série não lida (o "(retorno N)" de Texto) conta pela porta.
            var impressoras = leituras.Select(l => l.Serie is { } s && !s.StartsWith("(retorno", StringComparison.Ordinal) ? s : $"porta {l.Porta}")
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (impressoras > 1)
            {
                Log.Info($"DNP: {impressoras} impressoras DNP com leitura de papel "
                    + $"({string.Join(", ", leituras.Select(l => $"série {l.Serie}: {l.Restantes}"))}); "
                    + "usando a contagem do programa.");
                return null;
            }

            return leituras.FirstOrDefault();
        }
        catch (Exception erro)
        {
            Log.Aviso("Falha ao ler a DNP em processo separado.", erro);
            return null;
        }
        finally
        {
            try { File.Delete(saida); } catch { }
        }
    }

    /// <summary>
    /// Consulta um texto da biblioteca (mídia ou série) em um buffer zerado antes da
    /// chamada. Vazio vira <c>(retorno N)</c>.
    /// </summary>
    private static string? Texto(FnTexto? funcao, int porta)
    {
        if (funcao is null)
        {
            return null;
        }

        const int tamanho = 512;
        var ponteiro = Marshal.AllocHGlobal(tamanho);
        try
        {
            for (var i = 0; i < tamanho; i++)
            {
                Marshal.WriteByte(ponteiro, i, 0);
            }

            var retorno = funcao(porta, ponteiro);
            var bytes = new byte[tamanho];
            Marshal.Copy(ponteiro, bytes, 0, tamanho);

            // A largura do texto escrito pela DLL é desconhecida: lê-se como ANSI e
            // como Unicode a partir do mesmo ponteiro, e fica o mais longo.
            var ansi = Encoding.ASCII.GetString(bytes, 0, Math.Max(0, Array.IndexOf(bytes, (byte)0)));
            var unicode = Marshal.PtrToStringUni(ponteiro) ?? "";
            var achado = (unicode.Length > ansi.Length) ? unicode : ansi;

            return string.IsNullOrWhiteSpace(achado) ? $"(retorno {retorno})" : achado.Trim();
        }
        finally
        {
            Marshal.FreeHGlobal(ponteiro);
        }
    }
}
