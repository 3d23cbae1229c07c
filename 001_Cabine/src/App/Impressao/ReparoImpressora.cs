/*
 * Each call to Corrigir inspects one print queue and fixes what needs no hands. It resumes a
 * paused queue, clears the work-offline attribute when the caller allows it, resumes paused jobs,
 * and restarts jobs that are in error or blocked. A restart waits until the queue has been ready,
 * with an errored job in it, for more than 30 seconds across calls. Each job id is restarted at
 * most once. That timer, the restarted ids and the already-warned failures live in fields, so only
 * repeated calls on the same instance share them.
 */
using System.Printing;
using System.Runtime.InteropServices;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Faz a fila de impressão voltar a andar sozinha: tira a fila da pausa, desmarca
/// "Usar impressora offline" e, com a impressora pronta, reinicia uma impressão que
/// travou numa falha (Error/Blocked).
/// </summary>
internal sealed class ReparoImpressora
{
    /// <summary>
    /// Job ids already restarted; nothing clears this set, so a job that fails again after its
    /// restart is not restarted again by this instance.
    /// </summary>
    private readonly HashSet<int> _reiniciadas = [];
    /// <summary>
    /// Action names whose failure was already logged; an action is removed on success, so a later
    /// failure is logged again.
    /// </summary>
    private readonly HashSet<string> _falhasAvisadas = [];

    // Job com erro tem um intervalo de tentativas automático próprio do spooler,
    // que não sabemos. Só reiniciamos se a impressora estiver pronta há este tempo,
    // para não competir com a retentativa nativa do Windows.
    private static readonly TimeSpan EsperaAntesDeReiniciar = TimeSpan.FromSeconds(30);
    /// <summary>
    /// UTC moment when a ready queue holding an errored job was first seen; null whenever either
    /// condition failed in the latest call.
    /// </summary>
    private DateTime? _erroComImpressoraBoaDesde;

    /// <summary>
    /// Matches PRINTER_DEFAULTS; DataType and DevMode stay zero, so only the requested access is
    /// passed to OpenPrinter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterDefaults
    {
        public IntPtr DataType;
        public IntPtr DevMode;
        public uint DesiredAccess;
    }

    private const uint PrinterAccessUse = 0x8;
    private const uint PrinterAccessAdminister = 0x4;
    private const uint AtributoTrabalharOffline = 0x400;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string nome, out IntPtr handle, ref PrinterDefaults padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr handle, uint nivel, IntPtr buffer, uint tamanho, out uint necessario);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetPrinter(IntPtr handle, uint nivel, IntPtr buffer, uint comando);

    /// <summary>
    /// Corrige o que se pode sem mexer no papel e devolve as ações feitas.
    /// <paramref name="podeTirarOffline"/> só deve ser verdadeiro quando se sabe que a
    /// impressora está ligada agora.
    /// </summary>
    public List<string> Corrigir(LocalPrintServer servidor, PrintQueue fila, bool podeTirarOffline)
    {
        var acoes = new List<string>();

        // Resuming needs administer rights, so a second PrintQueue is opened on the same name with
        // AdministratePrinter, and the caller's queue is left as it was.
        if (fila.IsPaused)
            Tentar("tirar a fila da pausa", acoes, () =>
            {
                using var filaComAcesso = new PrintQueue(servidor, fila.Name,
                    PrintSystemDesiredAccess.AdministratePrinter);
                filaComAcesso.Resume();
            });

        // TrabalhaOffline gives null when the attribute can't be read; comparing with true treats
        // that like false, so nothing is attempted.
        if (podeTirarOffline && TrabalhaOffline(fila.Name) == true)
            Tentar("desmarcar \"Usar impressora offline\"", acoes,
                () => DesmarcarOffline(fila.Name));

        // The queue counts as ready only when none of the paper, door, offline, availability or
        // pause flags is set.
        var prontaAgora = !fila.IsOutOfPaper && !fila.HasPaperProblem && !fila.IsPaperJammed
                          && !fila.IsDoorOpened && !fila.IsOffline && !fila.IsNotAvailable && !fila.IsPaused;

        var temErroNaFila = false;
        try
        {
            fila.Refresh();
            using var jobs = fila.GetPrintJobInfoCollection();
            foreach (var job in jobs)
            {
                using (job)
                {
                    job.Refresh();
                    // A job that is paused without an error is only resumed; it doesn't count as
                    // an error and is never restarted.
                    if (job.IsPaused && !job.IsInError)
                    {
                        Tentar($"continuar a impressão pausada \"{job.Name}\"", acoes, job.Resume);
                        continue;
                    }
                    if (!job.IsInError && !job.IsBlocked) continue;
                    // Jobs already being deleted are skipped and don't mark the queue as having an
                    // error.
                    if (job.IsDeleting) continue;

                    temErroNaFila = true;
                    // temErroNaFila is set before the readiness check, so the waiting timer below
                    // starts even in calls that restart nothing.
                    if (!prontaAgora || _reiniciadas.Contains(job.JobIdentifier)) continue;
                    // On the first call that sees an errored job with a ready queue, the moment is
                    // still null, so that call never restarts anything.
                    if (_erroComImpressoraBoaDesde is not { } desde) continue;
                    // With the moment first seen at t=0, a call at t=30 s still waits because the
                    // test uses <=, and a call at t=31 s restarts.
                    if (DateTime.UtcNow - desde <= EsperaAntesDeReiniciar) continue;

                    // The id is recorded before Restart runs, so a restart that throws is not
                    // tried again on later calls.
                    _reiniciadas.Add(job.JobIdentifier);
                    Tentar($"reiniciar a impressão travada \"{job.Name}\"", acoes, job.Restart);
                }
            }
        }
        catch (Exception e)
        {
            // An exception here ends the job loop early; temErroNaFila keeps whatever value it had
            // reached.
            AvisarUmaVez("ler as impressões da fila", e);
        }

        // The ?? keeps the earliest moment. Any call with no errored job, or with the queue not
        // ready, resets it, and the 30 s count starts over.
        _erroComImpressoraBoaDesde = temErroNaFila && prontaAgora
            ? _erroComImpressoraBoaDesde ?? DateTime.UtcNow
            : null;

        foreach (var acao in acoes) Log.Info($"Impressora: {acao}.");
        return acoes;
    }

    /// <summary>
    /// Runs the action and records it as done only if it doesn't throw. A throw is logged at most
    /// once until the same action succeeds.
    /// </summary>
    private void Tentar(string acao, List<string> feitos, Action executar)
    {
        try
        {
            executar();
            feitos.Add(acao);
            _falhasAvisadas.Remove(acao);
        }
        catch (Exception e)
        {
            AvisarUmaVez(acao, e);
        }
    }

    private void AvisarUmaVez(string acao, Exception e)
    {
        // HashSet.Add returns false when the name is already present, so a repeated failure is not
        // logged again.
        if (!_falhasAvisadas.Add(acao)) return;
        Log.Aviso($"Impressora: não foi possível {acao} sozinho.", e);
    }

    // PRINTER_INFO_2 começa com 13 ponteiros; o 13º (índice 12) é o SECURITY DESCRIPTOR
    // e logo depois deles vêm os atributos.
    private static int DeslocamentoAtributos => IntPtr.Size * 13;
    /// <summary>
    /// Pointer-sized offset of the security descriptor field, which DesmarcarOffline sets to zero
    /// before writing back.
    /// </summary>
    private static int DeslocamentoSeguranca => IntPtr.Size * 12;

    /// <summary>Null quando não consegue saber (impressora sumiu), true/false quando consegue.</summary>
    internal static bool? TrabalhaOffline(string nome)
    {
        // Any exception, including a failure to open the printer, becomes null.
        try
        {
            return ComInfo2(nome, PrinterAccessUse,
                (_, buffer) => (Marshal.ReadInt32(buffer, DeslocamentoAtributos) & (int)AtributoTrabalharOffline) != 0);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads PRINTER_INFO_2 and clears only the offline bit, leaving the other attributes as they
    /// were, then writes level 2 back through the same handle. A false result from SetPrinter
    /// becomes an exception, with the error read before the printer is closed, so Tentar logs it.
    /// </summary>
    private static void DesmarcarOffline(string nome)
    {
        var erro = 0;
        if (!ComInfo2(nome, PrinterAccessAdminister, (handle, buffer) =>
        {
            var atributos = (uint)Marshal.ReadInt32(buffer, DeslocamentoAtributos);
            Marshal.WriteInt32(buffer, DeslocamentoAtributos, (int)(atributos & ~AtributoTrabalharOffline));
            // SECURITY DESCRIPTOR nulo: o SetPrinter não mexe nas permissões.
            Marshal.WriteIntPtr(buffer, DeslocamentoSeguranca, IntPtr.Zero);
            var gravou = SetPrinter(handle, 2, buffer, 0);
            erro = Marshal.GetLastWin32Error();
            return gravou;
        }))
            throw new InvalidOperationException(
                $"O Windows recusou (erro {erro}).");
    }

    /// <summary>
    /// Opens the printer with the given access and reads PRINTER_INFO_2 into unmanaged memory, then
    /// passes the handle and buffer to usar. Both are released in finally blocks, so usar must not
    /// keep either after it returns.
    /// </summary>
    private static T ComInfo2<T>(string nome, uint acesso, Func<IntPtr, IntPtr, T> usar)
    {
        var padroes = new PrinterDefaults { DesiredAccess = acesso };
        if (!OpenPrinter(nome, out var handle, ref padroes))
            throw new InvalidOperationException(
                $"Não foi possível abrir a impressora (erro {Marshal.GetLastWin32Error()}).");
        try
        {
            // This first call has no buffer and is only used to learn the needed size; its result
            // is ignored, and a size of zero means the printer couldn't be read.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out var tamanho);
            if (tamanho == 0)
                throw new InvalidOperationException(
                    $"Não foi possível ler a impressora (erro {Marshal.GetLastWin32Error()}).");

            var buffer = Marshal.AllocHGlobal((int)tamanho);
            try
            {
                if (!GetPrinter(handle, 2, buffer, tamanho, out _))
                    throw new InvalidOperationException(
                        $"Não foi possível ler a impressora (erro {Marshal.GetLastWin32Error()}).");
                return usar(handle, buffer);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }
}
