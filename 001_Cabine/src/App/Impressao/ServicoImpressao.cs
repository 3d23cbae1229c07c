/*
 * Runs one background STA thread that takes print jobs from a blocking queue, chooses a print
 * queue, builds the driver settings for paper size and strip cut, and sends each copy through the
 * classic DevMode path or an XPS writer. Copies that cannot go out yet stay in a lock-guarded
 * pending list, are saved to disk as a JSON file beside the JPEG, are retried every 15 seconds,
 * and are dropped after a deadline or a second failed send. The same thread refreshes the printer
 * status about every 5 seconds, tries repairs on a stuck queue, and raises events for status
 * changes, delivered copies and abandoned copies. Static helpers for queue choice, print tickets,
 * cut checks, diagnosis and proof files are also called from outside the queue.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Printing;
using System.Printing.Interop;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Impressao;

/// <summary>
/// Fila de impressão: manda a imagem (JPEG) direto para a impressora pelo PrintQueue,
/// escolhendo papel 15x10 e corte de tirinha no driver (caminho clássico ou XPS PrintTicket).
/// </summary>
public sealed class ServicoImpressao : IDisposable
{
    /// <summary>
    /// Print schema framework and keywords namespaces, used when print ticket XML is built by hand;
    /// the Xsi and Xsd constants below are declared on the root only when a paper size with typed
    /// values is added.
    /// </summary>
    private const string Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private const string Psk = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
    private const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private const string Xsd = "http://www.w3.org/2001/XMLSchema";

    /// <summary>
    /// A delegate rather than a stored config, so every send and every status pass reads the
    /// current settings. A printer changed in the panel takes effect on the next job.
    /// </summary>
    private readonly Func<ConfigCabine> _config;
    /// <summary>
    /// Only changes the operator-facing hints and "no queue" messages. Queue choice and printing
    /// work the same either way.
    /// </summary>
    private readonly bool _doAssistente;
    /// <summary>
    /// Jobs are handed over here from any thread. After CompleteAdding in Dispose the worker drains
    /// what is left, and then the loop in Executar ends.
    /// </summary>
    private readonly BlockingCollection<TrabalhoImpressao> _fila = new();
    private readonly Thread _thread;
    /// <summary>
    /// Used only on the worker thread, from AtualizarStatus, when a queue is paused, in error,
    /// holding jobs or set to work offline.
    /// </summary>
    private readonly ReparoImpressora _reparo = new();

    public ServicoImpressao(Func<ConfigCabine> config, string? pastaPendentes = null, bool doAssistente = false)
    {
        _config = config;
        _doAssistente = doAssistente;
        // Assigned before the thread starts because the worker first runs CarregarPendentes, which
        // reads this folder. Setting the property later affects only later saves.
        PastaPendentes = pastaPendentes;
        _thread = new Thread(Executar) { IsBackground = true, Name = "Impressão" };
        // WPF bitmaps, DrawingVisual and XpsDocumentWriter are created on this thread, and WPF
        // requires a single-threaded apartment for them.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>Última situação da impressora conhecida (atualizada a cada poucos segundos em segundo plano).</summary>
    public StatusImpressora UltimoStatus => _ultimoStatus;
    /// <summary>
    /// Written by the worker and read by UI code on other threads. Each update swaps in a whole new
    /// record, so a reader gets either the old status or the new one.
    /// </summary>
    private volatile StatusImpressora _ultimoStatus = new(false, "Verificando impressora…", 0);

    /// <summary>Chamado (de segundo plano) quando a situação da impressora muda.</summary>
    public event Action<StatusImpressora>? StatusMudou;

    /// <summary>
    /// Chamado (de segundo plano, depois do envio) quando cópias de um trabalho são entregues à
    /// impressora: nome do job e quantas cópias entraram na fila do Windows. Testes não avisam.
    /// </summary>
    public event Action<string, int>? TrabalhoEntregue;

    /// <summary>Chamado (de segundo plano) quando um trabalho é desistido (prazo esgotado ou
    /// envio que falhou duas vezes): nome do job e cópias que nunca saíram.</summary>
    public event Action<string, int>? TrabalhoDesistido;

    /// <summary>
    /// Pede a verificação do status na próxima volta do serviço, sem esperar o intervalo de ~5s.
    /// </summary>
    public void VerificarAgora() => _verificarJa = true;

    /// <summary>
    /// Set from any thread by VerificarAgora and cleared by the worker. It also makes that status
    /// pass recompute the cut situation instead of using the 60-second cache.
    /// </summary>
    private volatile bool _verificarJa;
    /// <summary>
    /// True after a strip was held because its cut is not guaranteed. While it stays true the hold
    /// warning is not logged again and the status shows how to confirm. It is cleared as soon as a
    /// strip passes the check.
    /// </summary>
    private volatile bool _tirinhaEsperandoCorte;

    private string ComoConfirmarCorte => _doAssistente
        ? "toque em \"Esta impressora corta a tirinha ao meio\" no assistente"
        : "aba Impressora: Página de teste: tirinha";

    private string ComoResolverOffline => _doAssistente
        ? "Abra a fila da impressora no Windows e desmarque \"Usar impressora offline\""
        : "Toque em Resolver no painel (aba Eventos)";

    public string? PastaPendentes { get; set; }

    public void Enfileirar(TrabalhoImpressao trabalho)
    {
        // Jobs added after Dispose has started are dropped without an error, also when Dispose
        // completes the queue between the check and the Add.
        if (!_fila.IsAddingCompleted)
            try { _fila.Add(trabalho); } catch (InvalidOperationException) { }
    }

    /// <summary>Nomes das impressoras instaladas nesta máquina.</summary>
    public static List<string> ListarImpressoras()
    {
        try
        {
            // Lists local and connected queues sorted by full name. Any spooler error gives an
            // empty list with a logged warning, so callers never see an exception.
            using var servidor = new LocalPrintServer();
            using var filas = servidor.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            return filas
                .Select(f => { using (f) return f.FullName; })
                .OrderBy(n => n)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível listar as impressoras.", ex);
            return new List<string>();
        }
    }

    public void Dispose()
    {
        // Order matters. CompleteAdding lets the worker leave its loop, Join gives it up to 3
        // seconds to finish the current job, and only then are the remaining copies counted for
        // the log. Files saved on disk stay and are reloaded on the next start.
        _fila.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(3));
        var pendentes = CopiasPendentes();
        if (pendentes > 0)
            Log.Aviso($"Programa fechando com {pendentes} cópia(s) esperando a impressora. As que ainda não foram enviadas voltam a ser tentadas ao abrir o programa (até 30 minutos).");
    }

    private void Executar()
    {
        // Copies saved by an earlier run are loaded before any new job is taken, so they compete
        // with new jobs by age from the start.
        CarregarPendentes();

        var proximoStatus = DateTime.MinValue;
        while (!_fila.IsCompleted)
        {
            try
            {
                // The 1-second timeout makes the loop wake up to retry pending copies and refresh
                // the status even when no new job arrives.
                if (_fila.TryTake(out var trabalho, TimeSpan.FromSeconds(1)))
                {
                    // A new job asks for its copy count limited to 1..20, so 0 becomes 1 and 50
                    // becomes 20. It is marked as from this session so that giving up on it raises
                    // TrabalhoDesistido.
                    Processar(new Pendente(trabalho, Math.Clamp(trabalho.Copias, 1, 20), DateTime.UtcNow, true));
                    // Setting proximoStatus to MinValue makes the check below true at once, so the
                    // status is refreshed on this same pass.
                    proximoStatus = DateTime.MinValue; // após imprimir, atualiza o status na hora
                }
                else if (_fila.Count == 0 && TentarPendente())
                {
                    // Pending copies are retried only when no new job is waiting, so fresh jobs go
                    // first. A retry also forces an immediate status refresh, whatever its result.
                    proximoStatus = DateTime.MinValue;
                }
                // Refreshes when asked to or when 5 seconds have passed since the last refresh.
                if (_verificarJa || DateTime.UtcNow >= proximoStatus)
                {
                    // The flag is read and then cleared before the refresh. A request that arrives
                    // during AtualizarStatus sets it again, so it is handled on the next pass and
                    // not lost.
                    var resetar = _verificarJa;
                    _verificarJa = false;
                    AtualizarStatus(resetar);
                    proximoStatus = DateTime.UtcNow.AddSeconds(5);
                }
            }
            catch (InvalidOperationException) when (_fila.IsCompleted) { break; }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by a StatusMudou subscriber, is logged
                // and the loop goes on. The InvalidOperationException case above ends the loop
                // only once the collection is completed and empty.
                Log.Erro("Erro inesperado na fila de impressão (a fila continua).", ex);
            }
        }
    }

    /// <summary>
    /// Tenta a cópia esperando mais antiga cuja hora já chegou. Devolve se havia alguma.
    /// </summary>
    private bool TentarPendente()
    {
        Pendente? pendente;
        lock (_travaPendentes)
        {
            var agora = DateTime.UtcNow;
            // Only the choice is made under the lock: the due copy with the earliest CriadoEm.
            // Processar runs outside it, so slow spooler calls do not block CopiasPendentes on
            // other threads. The method returns true even when the send fails again.
            pendente = _pendentes.Where(p => p.ProximaTentativa <= agora).OrderBy(p => p.CriadoEm).FirstOrDefault();
        }
        if (pendente == null) return false;
        Processar(pendente);
        return true;
    }

    /// <summary>Cópias de um trabalho que ainda esperam a impressora.</summary>
    private sealed class Pendente
    {
        /// <summary>
        /// CopiasFaltando goes down as copies go out. CriadoEm is where the 30-minute or 12-hour
        /// deadline starts. DaSessaoAtual is false for copies reloaded from disk, which keeps
        /// TrabalhoDesistido from firing for them.
        /// </summary>
        public Pendente(TrabalhoImpressao trabalho, int copias, DateTime criadoEm, bool daSessaoAtual)
        {
            Trabalho = trabalho;
            CopiasFaltando = copias;
            CriadoEm = criadoEm;
            DaSessaoAtual = daSessaoAtual;
        }

        public TrabalhoImpressao Trabalho { get; }
        public int CopiasFaltando { get; set; }
        public DateTime CriadoEm { get; }
        public bool DaSessaoAtual { get; }
        /// <summary>Quantas tentativas já ficaram esperando a impressora.</summary>
        public int Tentativas { get; set; }
        /// <summary>Quantas vezes o envio começou e falhou; a segunda falha desiste.</summary>
        public int FalhasEnvio { get; set; }
        /// <summary>
        /// The default is DateTime.MinValue, which is due at once. After every unfinished round it
        /// is set to 15 seconds ahead.
        /// </summary>
        public DateTime ProximaTentativa { get; set; }
        /// <summary>Arquivo .json em disco (com o JPEG ao lado) enquanto espera; null se não foi guardado.</summary>
        public string? Arquivo { get; set; }
        /// <summary>Passou por <see cref="ResultadoEnvio.EsperandoCorte"/>: ganha o prazo longo
        /// de espera do corte em vez do prazo de 30 minutos.</summary>
        public bool EsperouCorte { get; set; }
    }

    /// <summary>Dados da cópia que espera a impressora, gravados em disco.</summary>
    private sealed record PendenteArquivo(string Nome, FormatoArte Formato, int CopiasFaltando, DateTime CriadoEm, bool EsperouCorte = false);

    /// <summary>
    /// Cópias esperando a impressora: a cada volta, a mais antiga cuja hora já chegou é tentada de novo.
    /// </summary>
    private readonly List<Pendente> _pendentes = new();
    /// <summary>
    /// Guards _pendentes. The list is changed on the worker thread and counted from Dispose and
    /// AtualizarStatus.
    /// </summary>
    private readonly object _travaPendentes = new();

    /// <summary>
    /// For an ordinary copy: a retry every 15 s, and it is abandoned on the first failed round that
    /// happens more than 30 minutes after CriadoEm.
    /// </summary>
    private static readonly TimeSpan IntervaloPendente = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LimitePendente = TimeSpan.FromMinutes(30);
    /// <summary>Prazo de quem espera a confirmação do corte da tirinha.</summary>
    private static readonly TimeSpan LimiteEsperandoCorte = TimeSpan.FromHours(12);
    /// <summary>
    /// How long CorteNoStatus keeps its answer. Each check can open the spooler and convert a
    /// ticket, and the status runs every 5 seconds.
    /// </summary>
    private static readonly TimeSpan IntervaloCorteNoStatus = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Static, so it is shared by all instances and keyed by ChaveCorte. Only positive answers are
    /// stored, so a queue found without the block is checked again on the next call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> DnpComBloco = new();

    private void Processar(Pendente pendente)
    {
        // Imprimir never throws and can report a partial count. For example, with 3 copies where
        // the classic path prints one and then the XPS path throws, impressas is 1, CopiasFaltando
        // drops to 2 and the result is Falhou.
        var (resultado, impressas) = Imprimir(pendente.Trabalho, pendente.CopiasFaltando);
        pendente.CopiasFaltando -= impressas;

        // O que já saiu é avisado, mesmo se o resto esperar outra tentativa.
        if (impressas > 0 && !EhTeste(pendente.Trabalho))
            try { TrabalhoEntregue?.Invoke(pendente.Trabalho.Nome, impressas); }
            catch (Exception ex) { Log.Aviso("Falha ao avisar que a impressão foi entregue.", ex); }

        // Once set, this stays true. The copy keeps the 12-hour deadline even if a later round
        // ends in SemFila.
        if (resultado == ResultadoEnvio.EsperandoCorte)
            pendente.EsperouCorte = true;

        // Acabou (tudo saiu): some a espera e o arquivo guardado em disco.
        if (resultado == ResultadoEnvio.Entregue || pendente.CopiasFaltando <= 0)
        {
            // Also reached for a new job delivered on its first try. Remove on a list that does
            // not contain it does nothing.
            lock (_travaPendentes) _pendentes.Remove(pendente);
            if (pendente.Tentativas > 0)
                Log.Info($"Impressão que esperava a impressora foi enviada: {pendente.Trabalho.Nome}.");
            ApagarArquivo(pendente);
            return;
        }

        // Tentativas counts unfinished rounds. The warning at the end is logged only when it
        // reaches 1.
        pendente.Tentativas++;
        if (resultado == ResultadoEnvio.Falhou) pendente.FalhasEnvio++;
        // The deadline is not checked while the result is EsperandoCorte. A strip held for its cut
        // is never abandoned on such a round, only on a later round with another result past 12
        // hours.
        var prazo = pendente.EsperouCorte ? LimiteEsperandoCorte : LimitePendente;
        if (resultado != ResultadoEnvio.EsperandoCorte && DateTime.UtcNow - pendente.CriadoEm > prazo)
        {
            Desistir(pendente, pendente.EsperouCorte
                ? "a impressora não apareceu a tempo"
                : "a impressora não apareceu em 30 minutos");
            return;
        }
        // O envio falhou de verdade duas vezes: não insiste.
        if (pendente.FalhasEnvio > 1)
        {
            // Only Falhou results count here, so the second send that started and then failed
            // drops the copy whatever its age. SemFila rounds never count.
            Desistir(pendente, "o envio para a impressora falhou duas vezes");
            return;
        }

        // Sem impressora (SemFila) ou esperando o corte: a foto fica guardada em disco, para
        // sobreviver a um reinício do programa enquanto espera.
        pendente.ProximaTentativa = DateTime.UtcNow + IntervaloPendente;
        // The same Pendente object is reprocessed from the list on every retry, so it is added
        // only the first time.
        lock (_travaPendentes) if (!_pendentes.Contains(pendente)) _pendentes.Add(pendente);
        // Only a missing printer or a held strip keeps the disk copy. After a Falhou round the
        // files are deleted, and that copy is retried only while this run lasts.
        if (resultado is ResultadoEnvio.SemFila or ResultadoEnvio.EsperandoCorte) SalvarArquivo(pendente);
        else ApagarArquivo(pendente);
        // Logged once per copy. Copies reloaded from disk start with Tentativas at 1, so they do
        // not log this again.
        if (pendente.Tentativas == 1)
            Log.Aviso($"{pendente.Trabalho.Nome}: {pendente.CopiasFaltando} cópia(s) esperando a impressora; " +
                      $"nova tentativa a cada {IntervaloPendente.TotalSeconds:0} s, por até {LimitePendente.TotalMinutes:0} min.");
    }

    private void Desistir(Pendente pendente, string motivo)
    {
        // Removes the copy, deletes its files and logs the copies lost. The event below fires only
        // for this session's non-test jobs that still had copies left.
        lock (_travaPendentes) _pendentes.Remove(pendente);
        ApagarArquivo(pendente);
        Log.Erro($"Impressão não enviada ({pendente.Trabalho.Nome}): {pendente.CopiasFaltando} cópia(s) não saíram porque {motivo}.");
        // Só avisa das fotos desta sessão; as recarregadas do disco não repetem o aviso.
        if (pendente.DaSessaoAtual && !EhTeste(pendente.Trabalho) && pendente.CopiasFaltando > 0)
            try { TrabalhoDesistido?.Invoke(pendente.Trabalho.Nome, pendente.CopiasFaltando); }
            catch (Exception ex) { Log.Aviso("Falha ao avisar que a impressão foi desistida.", ex); }
    }

    /// <summary>Testes de impressora: não ficam guardados em disco nem geram avisos de entrega ou desistência.</summary>
    private static bool EhTeste(TrabalhoImpressao trabalho) =>
        trabalho.Nome.StartsWith("Teste", StringComparison.OrdinalIgnoreCase);

    private int CopiasPendentes()
    {
        // Math.Max keeps a negative leftover from lowering the total.
        lock (_travaPendentes) return _pendentes.Sum(p => Math.Max(0, p.CopiasFaltando));
    }

    /// <summary>
    /// Pasta "ImpressoesPendentes" ao lado da pasta de logs; null quando os logs ficam na
    /// pasta do programa.
    /// </summary>
    private string? PastaPendentesEfetiva()
    {
        // An explicit folder always wins. Otherwise, for a log folder L inside folder P, the
        // result is P\ImpressoesPendentes. It is null when P is the program's base folder, and
        // then nothing is saved to disk.
        if (!string.IsNullOrWhiteSpace(PastaPendentes)) return PastaPendentes;
        try
        {
            var pastaLogs = Log.Pasta;
            if (string.IsNullOrWhiteSpace(pastaLogs)) return null;
            // The trailing separator is trimmed first, because otherwise GetDirectoryName would
            // return the log folder itself instead of its parent.
            var paiLogs = Path.GetDirectoryName(Path.GetFullPath(pastaLogs).TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(paiLogs)) return null;
            var base_ = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/');
            if (string.Equals(Path.GetFullPath(paiLogs).TrimEnd('\\', '/'), base_,
                    StringComparison.OrdinalIgnoreCase))
                return null;
            return Path.Combine(paiLogs, "ImpressoesPendentes");
        }
        catch { return null; }
    }

    /// <summary>
    /// Guarda em disco a foto que espera a impressora, para sobreviver a um reinício do
    /// programa. O arquivo sai quando a cópia é entregue ou desistida.
    /// </summary>
    private void SalvarArquivo(Pendente pendente)
    {
        // Test jobs are never written, so a restart does not replay them.
        if (EhTeste(pendente.Trabalho)) return;
        try
        {
            // The JPEG is written once under a new GUID name and the JSON path is remembered. The
            // JSON is rewritten on every call, so the copy count and EsperouCorte on disk follow
            // the latest round.
            if (pendente.Arquivo == null)
            {
                var pasta = PastaPendentesEfetiva();
                // With no folder, Arquivo stays null and the copy lives only in memory. The next
                // round tries again.
                if (pasta == null) return;
                Directory.CreateDirectory(pasta);
                var id = Guid.NewGuid().ToString("N");
                File.WriteAllBytes(Path.Combine(pasta, id + ".jpg"), pendente.Trabalho.Jpeg);
                pendente.Arquivo = Path.Combine(pasta, id + ".json");
            }
            var dados = new PendenteArquivo(pendente.Trabalho.Nome, pendente.Trabalho.Formato,
                pendente.CopiasFaltando, pendente.CriadoEm, pendente.EsperouCorte);
            File.WriteAllText(pendente.Arquivo, System.Text.Json.JsonSerializer.Serialize(dados));
        }
        catch (Exception ex)
        {
            // A write error leaves the copy in the in-memory list, where it is still retried.
            Log.Aviso("Não foi possível guardar em disco a foto que espera a impressora (ela continua na fila).", ex);
        }
    }

    private static void ApagarArquivo(Pendente pendente)
    {
        if (pendente.Arquivo == null) return;
        try
        {
            // The JPEG path comes from the JSON path by changing the extension, which matches how
            // SalvarArquivo names the pair.
            File.Delete(pendente.Arquivo);
            File.Delete(Path.ChangeExtension(pendente.Arquivo, ".jpg"));
        }
        catch (Exception ex) { Log.Aviso("Não foi possível apagar o arquivo da foto que esperava a impressora.", ex); }
        // Cleared even when a delete failed, so a later SalvarArquivo writes a fresh pair instead
        // of reusing these paths.
        pendente.Arquivo = null;
    }

    /// <summary>
    /// Recarrega na fila as fotos que esperavam a impressora quando o programa fechou ou
    /// travou. O tempo de espera conta a partir da foto (registrado no arquivo), não do
    /// reinício.
    /// </summary>
    private void CarregarPendentes()
    {
        try
        {
            var pasta = PastaPendentesEfetiva();
            // With no folder, or a folder that does not exist yet, there is nothing to reload.
            if (pasta == null || !Directory.Exists(pasta)) return;
            var carregadas = 0;
            var vencidas = 0;
            foreach (var arquivoJson in Directory.GetFiles(pasta, "*.json"))
            {
                var jpegCaminho = Path.ChangeExtension(arquivoJson, ".jpg");
                try
                {
                    var dados = System.Text.Json.JsonSerializer.Deserialize<PendenteArquivo>(File.ReadAllText(arquivoJson));
                    // A time stored as Local is converted to UTC to match the DateTime.UtcNow
                    // comparisons. Values of other kinds are used as they are.
                    var criadoEm = dados == null ? DateTime.MinValue
                        : dados.CriadoEm.Kind == DateTimeKind.Local ? dados.CriadoEm.ToUniversalTime() : dados.CriadoEm;
                    // The deadline depends on the saved EsperouCorte. A strip waiting for its cut
                    // and saved 11 hours ago is still loaded, but an ordinary photo saved 31
                    // minutes ago is discarded.
                    var prazo = dados?.EsperouCorte == true ? LimiteEsperandoCorte : LimitePendente;
                    var vencida = dados != null && DateTime.UtcNow - criadoEm > prazo;
                    // The pair is deleted when the JSON is empty, no copies are left, the JPEG is
                    // missing or the deadline has passed. Only expired entries with copies left
                    // are counted as lost for the log.
                    if (dados == null || dados.CopiasFaltando <= 0 || !File.Exists(jpegCaminho) || vencida)
                    {
                        if (vencida && dados!.CopiasFaltando > 0) vencidas++;
                        File.Delete(arquivoJson);
                        File.Delete(jpegCaminho);
                        continue;
                    }
                    var trabalho = new TrabalhoImpressao(File.ReadAllBytes(jpegCaminho), dados.Formato,
                        dados.CopiasFaltando, dados.Nome);
                    // Tentativas starts at 1 so Processar does not log the first-round warning
                    // again. The first retry comes 20 seconds after start. daSessaoAtual is false,
                    // so giving up raises no TrabalhoDesistido.
                    var pendente = new Pendente(trabalho, Math.Clamp(dados.CopiasFaltando, 1, 20), criadoEm, daSessaoAtual: false)
                    {
                        Arquivo = arquivoJson,
                        Tentativas = 1,
                        ProximaTentativa = DateTime.UtcNow.AddSeconds(20),
                        // A espera do corte sobrevive ao reinício.
                        EsperouCorte = dados.EsperouCorte,
                    };
                    lock (_travaPendentes) _pendentes.Add(pendente);
                    carregadas++;
                }
                catch (Exception ex)
                {
                    // A pair that cannot be read is deleted, so it does not fail again on every
                    // start.
                    Log.Aviso("Foto que esperava a impressora não pôde ser lida (" + Path.GetFileName(arquivoJson) + "); descartada.", ex);
                    try { File.Delete(arquivoJson); File.Delete(jpegCaminho); } catch { }
                }
            }
            if (carregadas > 0)
                Log.Info($"{carregadas} foto(s) que esperavam a impressora voltaram para a fila.");
            if (vencidas > 0)
                Log.Aviso($"{vencidas} foto(s) que esperavam a impressora passaram do prazo enquanto o programa estava fechado e foram descartadas.");
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível ler as fotos que esperavam a impressora.", ex);
        }
    }

    /// <summary>
    /// Entregue means every copy went out. SemFila means no queue was found, or a failure came
    /// before any send started. Falhou means a send had started. EsperandoCorte means a strip was
    /// held.
    /// </summary>
    private enum ResultadoEnvio { Entregue, SemFila, Falhou, EsperandoCorte }

    /// <summary>
    /// Envia as cópias e nunca relança exceção: devolve o resultado e quantas cópias já
    /// saíram, para que a pendência conte o progresso.
    /// </summary>
    private (ResultadoEnvio Resultado, int CopiasImpressas) Imprimir(TrabalhoImpressao trabalho, int copias)
    {
        var impressas = 0;
        // O envio chegou a começar: se falhar, é falha de verdade, não falta de impressora.
        var enviou = false;
        try
        {
            // A new print server and a new queue choice for each job, so a printer that was
            // swapped or reconnected is picked up. The queue is disposed when the method returns.
            using var servidor = new LocalPrintServer();
            var config = _config();
            using var fila = AbrirFila(servidor, config.Impressora, out var motivoSemFila, _doAssistente);
            if (fila is null)
            {
                Log.Aviso($"Impressão ainda não enviada ({trabalho.Nome}): " +
                          (motivoSemFila ?? "nenhuma impressora encontrada"));
                return (ResultadoEnvio.SemFila, 0);
            }

            // Tirinha sem corte garantido na impressora espera; os testes de impressora saem mesmo assim.
            var tirinha = Formatos.UsaCorteDuasPolegadas(trabalho.Formato);
            // Only names that start with exactly "Teste " (capital T and a space) skip the hold.
            // EhTeste, used elsewhere, ignores case and needs no space.
            if (tirinha && !trabalho.Nome.StartsWith("Teste ", StringComparison.Ordinal))
            {
                // The warning is logged only on the first hold. The flag then stays true until a
                // strip passes this check.
                if (!CorteTirinhaGarantido(config, fila))
                {
                    if (!_tirinhaEsperandoCorte)
                        Log.Aviso($"Tirinha guardada sem imprimir ({trabalho.Nome}): o corte ainda não foi confirmado " +
                                  $"na impressora {fila.FullName}. Ela sai cortada assim que o operador confirmar " +
                                  $"({ComoConfirmarCorte}).");
                    _tirinhaEsperandoCorte = true;
                    return (ResultadoEnvio.EsperandoCorte, 0);
                }
                // Cleared so the status stops showing the confirmation hint.
                _tirinhaEsperandoCorte = false;
            }

            // The calibration key depends on whether a printer is set in the panel (see
            // ChaveCalibracao). A missing or null entry uses a default CalibracaoImpressora.
            var chaveCal = ChaveCalibracao(config.Impressora, fila);
            var calibracao = config.Calibracoes.TryGetValue(chaveCal, out var cal) && cal != null
                ? cal
                : new CalibracaoImpressora();

            // The classic path is tried first. When no DevMode can be built, every copy goes
            // straight to the XPS path.
            var (devMode, origemConfig) = DevModeDoTrabalho(config, fila, tirinha);
            var feitasPorDev = 0;
            if (devMode is not null)
            {
                try
                {
                    for (var i = 0; i < copias; i++)
                    {
                        // Set before the call, so an exception on even the first copy counts as a
                        // real send failure rather than a missing printer.
                        enviou = true;
                        ImpressaoGdi.Imprimir(fila.FullName, devMode, trabalho.Jpeg, trabalho.Nome, calibracao);
                        feitasPorDev++;
                        impressas++;
                    }
                }
                catch (Exception ex)
                {
                    // A classic failure does not end the job. With 3 copies failing on the 2nd,
                    // feitasPorDev is 1 and the 2 remaining copies go through XPS.
                    Log.Erro($"Impressão clássica falhou na cópia {feitasPorDev + 1} de {copias} ({trabalho.Nome}); tentando pelo outro caminho.", ex);
                }
            }

            var restantes = copias - feitasPorDev;
            if (restantes > 0)
            {
                // The ticket is built once for all remaining copies. The page is rebuilt for each
                // copy.
                var ticket = TicketDoTrabalho(config, fila, tirinha);
                for (var i = 0; i < restantes; i++)
                {
                    enviou = true;
                    var pagina = MontarPagina(trabalho.Jpeg, fila, ticket, calibracao);

                    // The ticket is set both as the queue's current job settings and through the
                    // writer's WritingPrintTicketRequired event in Escrever.
                    fila.CurrentJobSettings.CurrentPrintTicket = ticket;
                    Escrever(PrintQueue.CreateXpsDocumentWriter(fila), pagina, ticket);
                    impressas++;
                }
            }

            // Log wording: all copies classic, all through WPF, or a split that gives both counts.
            var metodo = restantes <= 0 ? $"caminho clássico ({origemConfig})"
                : feitasPorDev == 0 ? "caminho WPF"
                : $"{feitasPorDev} pelo caminho clássico ({origemConfig}) + {restantes} pelo WPF";
            Log.Info($"Impressão enviada: {trabalho.Nome}, {copias} cópia(s), {Formatos.Nome(trabalho.Formato)}, " +
                     $"corte {(tirinha ? "2 polegadas" : "padrão")}, impressora {fila.FullName}, {metodo}.");
            return (ResultadoEnvio.Entregue, impressas);
        }
        catch (Exception ex)
        {
            Log.Erro($"Falha ao imprimir {trabalho.Nome} ({impressas} de {copias} cópia(s) enviada(s)).", ex);
            // The enviou flag decides the kind of failure. An error while opening the server or
            // queue is SemFila and does not count toward the two-failure limit.
            return (enviou ? ResultadoEnvio.Falhou : ResultadoEnvio.SemFila, impressas);
        }
    }

    private static string Porta(PrintQueue fila)
    {
        // Returns an empty string when the port cannot be read, so port lookups simply miss.
        try { return fila.QueuePort?.Name ?? ""; }
        catch { return ""; }
    }

    /// <summary>Impressora de sublimação da DNP.</summary>
    internal static bool EhDnp(PrintQueue fila) =>
        PerfisImpressora.EhDnp(NomeDriver(fila));

    /// <summary>
    /// Escolhe a impressora: a preferida (do painel) se existir; se não, a DNP mais indicada,
    /// ou a única impressora (de um só modelo) ligada numa porta USB.
    /// </summary>
    private static PrintQueue? AbrirFila(LocalPrintServer servidor, string? preferida)
        => AbrirFila(servidor, preferida, out _);

    /// <param name="motivo">Por que ficou sem fila (escolhida sumiu, tem impressora demais, nenhuma).</param>
    private static PrintQueue? AbrirFila(LocalPrintServer servidor, string? preferida, out string? motivo, bool doAssistente = false)
    {
        // Stays null when a queue is found. It is read only when the result is null.
        motivo = null;
        // Every queue is enumerated. The ones not returned are disposed at the end, and the caller
        // owns the returned one.
        var todas = servidor
            .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
            .ToList();

        PrintQueue? escolhida = null;
        // Portas USB com impressora ligada agora.
        var usb = PortasUsb.Presentes();
        if (!string.IsNullOrWhiteSpace(preferida))
        {
            escolhida = todas.FirstOrDefault(f => string.Equals(f.FullName, preferida, StringComparison.OrdinalIgnoreCase));
            // A escolhida não está numa porta ligada: usa outra fila do mesmo driver que está.
            if (escolhida != null && usb.Count > 0 && !usb.ContainsKey(Porta(escolhida)))
            {
                // The preferred queue is replaced only when USB presence is known (a non-empty
                // map) and its own port is not in it. The replacement is another queue with the
                // same driver on a present port, ranked by: not set to work offline, then not
                // IsOffline, then fewest jobs. An empty driver name gives no replacement, and with
                // no replacement the preferred queue is kept.
                var driver = NomeDriver(escolhida);
                var sucessor = driver.Length == 0 ? null : todas
                    .Where(f => f != escolhida
                        && string.Equals(NomeDriver(f), driver, StringComparison.OrdinalIgnoreCase)
                        && usb.ContainsKey(Porta(f)))
                    .OrderBy(f => ReparoImpressora.TrabalhaOffline(f.Name) == true ? 1 : 0)
                    .ThenBy(f => f.IsOffline ? 1 : 0)
                    .ThenBy(f => f.NumberOfJobs)
                    .FirstOrDefault();
                if (sucessor is not null) escolhida = sucessor;
            }
            if (escolhida == null)
            {
                // Only a name that does not exist in Windows ends with no queue. A preferred queue
                // whose port is missing is still returned.
                motivo = doAssistente
                    ? "a impressora escolhida (" + preferida + ") não está no Windows. " +
                      "Ligue a impressora ou escolha outra na lista do assistente."
                    : "a impressora escolhida no painel (" + preferida + ") não está no Windows. " +
                      "Escolha outra no painel, aba Impressora.";
            }
        }
        else
        {
            // With no preferred name, only queues matched by EhDnp are ranked: on a present USB
            // port first, then drivers whose name contains one specific model string, then not
            // work-offline, then online, then fewest jobs.
            escolhida = todas.Where(EhDnp)
                .OrderBy(f => usb.ContainsKey(Porta(f)) ? 0 : 1)       // ligada na porta agora
                .ThenBy(f => NomeDriver(f).Contains("DS-RX1", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => ReparoImpressora.TrabalhaOffline(f.Name) == true ? 1 : 0)
                .ThenBy(f => f.IsOffline ? 1 : 0)
                .ThenBy(f => f.NumberOfJobs)               // e, no empate, a com menos trabalhos na fila
                .FirstOrDefault();
            // Reached only when there is no queue matched by EhDnp.
            if (escolhida == null)
            {
                // Candidates must sit on a present USB port and must not be virtual according to
                // PerfisImpressora.EhVirtual.
                var candidatas = todas.Where(f => usb.ContainsKey(Porta(f)) && !PerfisImpressora.EhVirtual(NomeDriver(f), f.FullName, Porta(f))).ToList();
                // Modelos reconhecidos têm preferência sobre os desconhecidos.
                var reconhecidas = candidatas.Where(f => PerfisImpressora.Reconhecer(NomeDriver(f)) != null).ToList();
                // A recognized printer plus an unrecognized one on USB leaves only the recognized
                // one in the base list.
                var base_ = reconhecidas.Count > 0 ? reconhecidas : candidatas;
                // Várias filas do mesmo modelo: escolhe a melhor; modelos diferentes: ambíguo.
                var modelos = base_.Select(NomeDriver).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // The choice is by number of distinct driver names. One name (for example a queue
                // and its Windows copy) picks the best-ranked queue. Two or more give no queue and
                // the "more than one" reason. None gives the "no printer" reason.
                if (modelos == 1)
                    escolhida = base_.OrderBy(f => ReparoImpressora.TrabalhaOffline(f.Name) == true ? 1 : 0)
                        .ThenBy(f => f.IsOffline ? 1 : 0)
                        .ThenBy(f => f.NumberOfJobs).First();
                else if (modelos > 1)
                    motivo = doAssistente
                        ? "Há mais de uma impressora ligada. Escolha a certa na lista do assistente."
                        : "Há mais de uma impressora ligada. Escolha a certa no painel, aba Impressora.";
                else
                    motivo = "Nenhuma impressora de foto encontrada. Ligue a impressora no USB.";
            }
        }

        // Every enumerated queue except the returned one is disposed here.
        foreach (var outra in todas)
            if (outra != escolhida) outra.Dispose();
        return escolhida;
    }

    /// <summary>
    /// Chave da calibração: o nome da fila quando há impressora escolhida no painel; senão
    /// o nome do driver (ou o da fila, se o driver não for lido).
    /// </summary>
    internal static string ChaveCalibracao(string? preferida, PrintQueue fila)
    {
        // With a printer set in the panel the key is the chosen queue's name, even if a
        // same-driver replacement was picked. Otherwise it is the driver name, so calibration
        // follows the model across queues.
        if (!string.IsNullOrWhiteSpace(preferida)) return fila.FullName;
        var driver = NomeDriver(fila);
        return driver.Length > 0 ? driver : fila.FullName;
    }

    /// <summary>Fila que seria usada e a chave de calibração dela; null se não há impressora.</summary>
    public static (string FullName, string ChaveCalibracao)? Resolver(string? preferida)
    {
        try
        {
            // Uses the same choice as printing but without the assistant wording. Any spooler
            // error gives null with a logged warning.
            using var servidor = new LocalPrintServer();
            using var fila = AbrirFila(servidor, preferida);
            return fila is null ? null : (fila.FullName, ChaveCalibracao(preferida, fila));
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível consultar as impressoras.", ex);
            return null;
        }
    }

    /// <summary>Resumo, em texto, do que o programa escolheu: modelo, orientação e papel de cada formato.</summary>
    public static string Diagnosticar(string? preferida, ConfigCabine? config = null)
    {
        try
        {
            using var servidor = new LocalPrintServer();
            using var fila = AbrirFila(servidor, preferida, out var motivo);
            // The reason from AbrirFila is shown as is. The fixed text covers only the case where
            // no reason was set.
            if (fila is null) return motivo ?? "Nenhuma impressora de foto encontrada. Ligue a impressora no USB.";

            var driver = NomeDriver(fila);
            var dnp = EhDnp(fila);
            var linhas = new List<string>
            {
                $"Impressora: {fila.FullName} (driver {driver}, porta {fila.QueuePort?.Name}).",
                $"Modelo: {PerfisImpressora.Descrever(driver)}.",
                PerfisImpressora.Orientacao(driver),
                // O que está gravado na fila do Windows.
                "Padrão do Windows: " + PerfisDnp.DescreverPapel(fila.UserPrintTicket ?? fila.DefaultPrintTicket) + ".",
            };
            // One line per format, built from the same CriarTicket used for printing.
            foreach (var tirinha in new[] { false, true })
            {
                var ticket = CriarTicket(fila, tirinha);
                string corte;
                // For queues matched by EhDnp, the cut counts as accepted only if the expected
                // keyword survives in the merged ticket XML. Other printers report the strip
                // through SituacaoCorte.
                if (dnp)
                {
                    string xml;
                    using (var stream = ticket.GetXmlStream())
                        xml = new StreamReader(stream).ReadToEnd();
                    corte = xml.Contains(tirinha ? "CUT_2INCH" : "CUT_STANDARD", StringComparison.Ordinal)
                        ? "aceito pelo driver" : "NÃO aceito pelo driver";
                }
                else
                {
                    corte = tirinha ? SituacaoCorte(config, fila) : "corte normal da impressora";
                }
                linhas.Add(
                    $"{(tirinha ? "Tirinha (corte de 2 polegadas)" : "Polaroid/10x15 (corte padrão)")}: {corte}; {PerfisDnp.DescreverPapel(ticket)}.");
            }
            return string.Join(Environment.NewLine, linhas);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha no diagnóstico da impressora.", ex);
            // The exception message is returned as the diagnosis text, so callers always get a
            // string.
            return "Não foi possível conferir a impressora: " + ex.Message;
        }
    }

    /// <summary>Como essa impressora entrega a tirinha cortada: automático, confirmado ou nada.</summary>
    internal static string SituacaoCorte(ConfigCabine? config, PrintQueue fila)
    {
        // Checked in this order: automatic cut on queues matched by EhDnp, operator confirmation,
        // a profile that says the model does not cut, and otherwise not confirmed yet. The first
        // match wins.
        if (EhDnp(fila) && CorteAutomaticoDnp(config, fila)) return "corte automático da tirinha (DNP)";
        if (config?.CorteTirinhaConfirmado.ContainsKey(ChaveCorte(fila)) == true) return "corte da tirinha confirmado nesta impressora";
        if (PerfisImpressora.Reconhecer(NomeDriver(fila))?.Corte == CorteTirinha.NaoCorta)
            return "esta impressora não corta a tirinha: as tirinhas ficam guardadas na fila. Use outra impressora para tirinha";
        return "corte ainda não confirmado: imprima a página de teste da tirinha e confirme. Até lá, a tirinha não é impressa";
    }

    /// <summary>
    /// Chave de confirmação do corte: nome da fila e driver. Se a fila muda de nome, a
    /// confirmação deixa de valer até o operador confirmar de novo.
    /// </summary>
    internal static string ChaveCorte(PrintQueue fila) => fila.FullName + "|" + NomeDriver(fila);

    /// <summary>
    /// A tirinha sai cortada: corte automático da DNP ou corte confirmado pelo operador
    /// nesta impressora (após a página de teste da tirinha).
    /// </summary>
    internal static bool CorteTirinhaGarantido(ConfigCabine? config, PrintQueue fila) =>
        (EhDnp(fila) && CorteAutomaticoDnp(config, fila))
        || config?.CorteTirinhaConfirmado.ContainsKey(ChaveCorte(fila)) == true;

    /// <summary>
    /// A DNP corta a tirinha sozinha: a configuração guardada para a tirinha tem o corte de
    /// 2 polegadas, ou a configuração automática tem o bloco de corte da DNP (lembrado por
    /// fila, para não montar tudo de novo a cada chamada).
    /// </summary>
    internal static bool CorteAutomaticoDnp(ConfigCabine? config, PrintQueue fila)
    {
        try
        {
            // A stored strip setting whose cut reads CUT_2INCH is enough, and no conversion is
            // done in that case.
            if (config != null)
            {
                var guardada = PerfisDnp.Ticket(fila, PerfisDnp.Guardada(config, fila, "tirinha"));
                if (guardada != null && PerfisDnp.Corte(guardada) == "CUT_2INCH") return true;
            }
            var chave = ChaveCorte(fila);
            if (DnpComBloco.ContainsKey(chave)) return true;
            // Otherwise the built strip ticket is converted to a DevMode and AjustarCorteDnp
            // reports whether the cut block is there. Any exception, for example a conversion the
            // driver rejects, counts as no automatic cut.
            using var converter = new PrintTicketConverter(fila.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
            PerfisDnp.AjustarCorteDnp(converter.ConvertPrintTicketToDevMode(CriarTicket(fila, true), BaseDevModeType.UserDefault),
                true, out var temBloco);
            if (temBloco) DnpComBloco[chave] = true;
            return temBloco;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Mesma conferência, abrindo a impressora escolhida na configuração; null se não há impressora.
    /// </summary>
    internal static bool? CorteTirinhaGarantidoAgora(ConfigCabine config)
    {
        try
        {
            using var servidor = new LocalPrintServer();
            using var fila = AbrirFila(servidor, config.Impressora);
            // No queue gives null, and a spooler error also gives null with a warning, so callers
            // can tell "unknown" from false.
            return fila is null ? null : CorteTirinhaGarantido(config, fila);
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível conferir o corte da tirinha.", ex);
            return null;
        }
    }

    /// <summary>
    /// Se a tirinha sairá cortada: guarda o resultado por 30 segundos enquanto a impressora
    /// escolhida não muda.
    /// </summary>
    public bool TirinhaGarantida()
    {
        var config = _config();
        var cache = _tirinhaCache;
        // The cached answer is reused for 30 seconds while the configured printer name stays the
        // same. A null result (no printer) counts as not guaranteed and is cached too.
        if (DateTime.UtcNow - cache.Quando < TimeSpan.FromSeconds(30) && cache.Fila == config.Impressora)
            return cache.Garantido;
        var garantido = CorteTirinhaGarantidoAgora(config) == true;
        _tirinhaCache = (DateTime.UtcNow, config.Impressora, garantido);
        return garantido;
    }

    /// <summary>
    /// The default value has Quando equal to MinValue, so the first call and any call after a reset
    /// always recompute.
    /// </summary>
    private (DateTime Quando, string? Fila, bool Garantido) _tirinhaCache;

    /// <summary>Registra a resposta do operador à página de teste da tirinha e destrava a fila parada.</summary>
    internal void ConfirmarCorteTirinha(ConfigCabine config, PrintQueue fila, bool cortou)
    {
        // A new dictionary is built and assigned instead of changing the old one, so CorteNoStatus
        // sees a different reference and drops its cached cut status.
        var confirmadas = new Dictionary<string, DateTime>(config.CorteTirinhaConfirmado);
        // A "no" answer removes any earlier confirmation for this queue and driver, so strips are
        // held again.
        if (cortou) confirmadas[ChaveCorte(fila)] = DateTime.Now;
        else confirmadas.Remove(ChaveCorte(fila));
        config.CorteTirinhaConfirmado = confirmadas;
        // Clears the 30-second cache so TirinhaGarantida sees the new answer at once. Held strips
        // are not sent from here; the next pending retry finds the cut confirmed.
        _tirinhaCache = default;
        Log.Info(cortou
            ? "Corte da tirinha confirmado pelo operador na impressora " + fila.FullName + "."
            : "O operador disse que a tirinha NÃO saiu cortada na impressora " + fila.FullName +
              ": a tirinha fica fora do evento até confirmar.");
    }

    /// <summary>Nome do driver da impressora ("" se não der para ler).</summary>
    internal static string NomeDriver(PrintQueue fila)
    {
        // Returns an empty string when the driver cannot be read. Callers treat an empty name as
        // "no driver" (no replacement queue, no calibration key by driver).
        try { return fila.QueueDriver?.Name ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Confere se a configuração guardada serve para este trabalho: o corte do formato e o
    /// papel certo (na DNP, os dois são exigidos; nas outras, o papel só gera aviso).
    /// </summary>
    private static bool GuardadaServe(PrintQueue fila, PrintTicket guardado, bool corteDuasPolegadas, bool dnp, string tipo)
    {
        // For queues matched by EhDnp the cut must always match the format. For other printers it
        // is checked only when the stored ticket has a cut value. A stored CUT_STANDARD setting
        // for a strip is rejected, and a stored setting with no cut on another printer passes.
        var corte = PerfisDnp.Corte(guardado);
        if ((dnp || corte != null) && corteDuasPolegadas != (corte == "CUT_2INCH"))
        {
            Log.Aviso($"A configuração guardada da DNP para \"{tipo}\" está com corte {corte ?? "desconhecido"}; usando a montada pelo programa.");
            return false;
        }
        // A wrong paper rejects the stored setting only for queues matched by EhDnp. Other
        // printers get a warning and the stored setting is still used.
        if (!PerfisDnp.PapelCerto(guardado))
        {
            if (dnp)
            {
                Log.Aviso($"A configuração guardada da DNP para \"{tipo}\" está com {PerfisDnp.DescreverPapel(guardado)}; usando a montada pelo programa.");
                return false;
            }
            Log.Aviso($"A configuração guardada da impressora {fila.FullName} para \"{tipo}\" está com {PerfisDnp.DescreverPapel(guardado)}.");
        }
        return true;
    }

    /// <summary>
    /// Avisa quando a impressora não corta a tirinha ou o driver não anuncia papel nem
    /// opção de corte de 2 polegadas.
    /// </summary>
    private static void AvisarTirinhaSemCorte(PrintQueue fila)
    {
        try
        {
            // A profile that says the model does not cut ends the check with that warning.
            // Otherwise the warning is logged only when the driver advertises neither a strip
            // paper nor a strip cut. Errors here are ignored.
            if (PerfisImpressora.Reconhecer(NomeDriver(fila))?.Corte == CorteTirinha.NaoCorta)
            {
                Log.Aviso($"Esta impressora ({fila.FullName}) não faz o corte de 2 polegadas: a tirinha de teste pode sair sem corte.");
                return;
            }
            var opcoes = OpcoesDriver.Analisar(fila);
            if (opcoes.PapelTirinha == null && opcoes.CorteTirinha == null)
            {
                Log.Aviso($"Esta impressora ({fila.FullName}) não achei o corte de 2 polegadas: a tirinha de teste pode sair sem corte. " +
                          "Para cortar, use 'Configurar a tirinha na janela da impressora' (aba Impressora).");
            }
        }
        catch { }
    }

    /// <summary>Modelo desconhecido: avisa uma vez por impressora e driver que precisa testar.</summary>
    private static void AvisarModeloDesconhecido(PrintQueue fila)
    {
        var driver = NomeDriver(fila);
        // TryAdd returns true only the first time for a queue and driver pair, so the warning is
        // logged once per process.
        if (PerfisImpressora.Reconhecer(driver) == null && ModelosAvisados.TryAdd(fila.FullName + "|" + driver, true))
            Log.Aviso($"Modelo de impressora não reconhecido ({fila.FullName}, driver {driver}). " +
                      "A impressão segue com o papel da própria impressora; faça uma página de teste de cada formato.");
    }

    /// <summary>
    /// Static and case-insensitive, so names that differ only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> ModelosAvisados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Configuração (DevMode) para o caminho clássico: a guardada pela janela de propriedades
    /// da impressora, se serve; senão a montada a partir do PrintTicket (na DNP, com o corte
    /// ajustado). Devolve também de onde veio a configuração.
    /// </summary>
    internal static (byte[]? DevMode, string Config) DevModeDoTrabalho(ConfigCabine config, PrintQueue fila, bool corteDuasPolegadas)
    {
        var dnp = EhDnp(fila);
        var tipo = corteDuasPolegadas ? "tirinha" : "padrao";
        // The stored setting is a Base64 string. It is parsed into a ticket only to be checked,
        // and the raw decoded bytes are what gets returned.
        var guardadaDnp = PerfisDnp.Guardada(config, fila, tipo);
        var guardada = PerfisDnp.Ticket(fila, guardadaDnp);
        if (guardada != null && GuardadaServe(fila, guardada, corteDuasPolegadas, dnp, tipo))
            return (Convert.FromBase64String(guardadaDnp), dnp ? "configuração da janela da DNP" : "configuração da janela da impressora");

        try
        {
            using var converter = new PrintTicketConverter(fila.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
            // Built from the same ticket the XPS path would use, on top of the user default
            // DevMode.
            var devMode = converter.ConvertPrintTicketToDevMode(CriarTicket(fila, corteDuasPolegadas), BaseDevModeType.UserDefault);
            // Other printers get the converted DevMode unchanged, after the unknown-model and
            // strip warnings.
            if (!dnp)
            {
                AvisarModeloDesconhecido(fila);
                if (corteDuasPolegadas) AvisarTirinhaSemCorte(fila);
                return (devMode, "configuração automática da impressora");
            }

            // For queues matched by EhDnp the DevMode is adjusted for the cut. It is returned even
            // without the block, only with a warning for strips and a different origin label.
            var comAjuste = PerfisDnp.AjustarCorteDnp(devMode, corteDuasPolegadas, out var temBloco);
            if (!temBloco && corteDuasPolegadas)
                Log.Aviso("Não achei o bloco de corte da DNP na configuração automática: a tirinha pode sair sem corte. " +
                          "Use 'Configurar a tirinha na janela da DNP' (aba Impressora).");
            return (comAjuste, temBloco ? "configuração automática" : "configuração automática (sem o bloco da DNP)");
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível montar a configuração da impressora para a impressão clássica.", ex);
            // A null DevMode makes Imprimir send every copy through the XPS path.
            return (null, "");
        }
    }

    /// <summary>
    /// PrintTicket do trabalho: o guardado para o formato, se serve; senão o montado pelo programa.
    /// </summary>
    internal static PrintTicket TicketDoTrabalho(ConfigCabine config, PrintQueue fila, bool corteDuasPolegadas)
    {
        var dnp = EhDnp(fila);
        var tipo = corteDuasPolegadas ? "tirinha" : "padrao";
        // Same stored-setting rules as the classic path. When the setting does not pass,
        // CriarTicket builds a new ticket.
        var guardada = PerfisDnp.Ticket(fila, PerfisDnp.Guardada(config, fila, tipo));
        if (guardada != null && GuardadaServe(fila, guardada, corteDuasPolegadas, dnp, tipo))
            return guardada;
        return CriarTicket(fila, corteDuasPolegadas);
    }

    /// <summary>
    /// Monta o PrintTicket a partir do padrão da fila. Impressora com a opção de corte da DNP:
    /// CUT_2INCH na tirinha e CUT_STANDARD na polaroid, com o papel 15x10 se o padrão estiver
    /// em outro tamanho. As outras passam por <see cref="CriarTicketGenerico"/>.
    /// </summary>
    internal static PrintTicket CriarTicket(PrintQueue fila, bool corteDuasPolegadas)
    {
        // The user's ticket takes precedence over the queue default, and every change below is
        // merged over it.
        var baseTicket = fila.UserPrintTicket ?? fila.DefaultPrintTicket;
        using (var stream = baseTicket.GetXmlStream())
        {
            XDocument xmlBase = XDocument.Load(stream);

            // The cut feature is found by a name suffix, because its prefix is whatever the
            // driver's XML declared.
            var corte = xmlBase
                .Descendants(XName.Get("Feature", Psf))
                .FirstOrDefault(f => ((string?)f.Attribute("name"))?.EndsWith(":DocumentCUTTERCONTROL", StringComparison.Ordinal) ?? false);
            if (corte == null)
                return CriarTicketGenerico(fila, baseTicket, xmlBase, corteDuasPolegadas);

            string nomeCorte = (string)corte.Attribute("name")!;
            // For a feature named "ns0:DocumentCUTTERCONTROL" the prefix is "ns0". It is resolved
            // to its namespace in the base XML and then rebound to the dnp prefix in the new
            // ticket. A prefix that cannot be resolved leaves the base ticket unchanged.
            string prefixo = nomeCorte.Substring(0, nomeCorte.IndexOf(':'));
            string? dnpNS = corte.GetNamespaceOfPrefix(prefixo)?.NamespaceName;
            if (dnpNS == null) return baseTicket;

            string opcao = corteDuasPolegadas ? "CUT_2INCH" : "CUT_STANDARD";
            // The delta ticket holds only the cut feature (and the paper, if one is added), so the
            // merge keeps every other setting from the base ticket.
            var raiz = new XElement(XName.Get("PrintTicket", Psf),
                new XAttribute(XNamespace.Xmlns + "psf", Psf),
                new XAttribute(XNamespace.Xmlns + "psk", Psk),
                new XAttribute(XNamespace.Xmlns + "dnp", dnpNS),
                new XAttribute("version", "1"),
                new XElement(XName.Get("Feature", Psf),
                    new XAttribute("name", "dnp:DocumentCUTTERCONTROL"),
                    new XElement(XName.Get("Option", Psf), new XAttribute("name", "dnp:" + opcao)))
            );

            // Papel 15x10 anexado quando o padrão da impressora está em outro tamanho.
            OpcaoPapel? corrigir = PapelParaCorrigir(fila, baseTicket);
            string? papelAnexado = corrigir is null ? null : AdicionarPapel(raiz, corrigir);

            var xmlMesclado = new XDocument(raiz);
            var novoStream = new MemoryStream();
            try
            {
                xmlMesclado.Save(novoStream);
                novoStream.Position = 0;
                // The merge can quietly drop options the driver refuses, so the result is searched
                // for the requested option afterwards.
                var merged = fila.MergeAndValidatePrintTicket(baseTicket, new PrintTicket(novoStream));
                PrintTicket ticket = merged.ValidatedPrintTicket;
                using (var checkStream = ticket.GetXmlStream())
                {
                    var texto = new StreamReader(checkStream).ReadToEnd();
                    // A refused cut or paper is only logged. The merged ticket is still returned.
                    if (!texto.Contains(opcao, StringComparison.Ordinal))
                        Log.Erro($"A impressora {fila.FullName} não aceitou o corte {opcao}.");
                    // Only the part after the colon is searched, because the merged XML may use
                    // another prefix. "pms:X" is checked as "X".
                    if (papelAnexado != null && !texto.Contains(papelAnexado[(papelAnexado.IndexOf(':') + 1)..], StringComparison.Ordinal))
                        Log.Aviso($"A impressora {fila.FullName} não aceitou o papel {corrigir!.Texto}.");
                }
                return ticket;
            }
            finally { novoStream.Dispose(); }
        }
    }

    /// <summary>
    /// Impressora fora da DNP: papel e corte escolhidos pelo que ela anuncia no driver
    /// (<see cref="OpcoesDriver"/>). Se o driver não aceitar o que foi pedido, fica a
    /// configuração da própria impressora.
    /// </summary>
    private static PrintTicket CriarTicketGenerico(PrintQueue fila, PrintTicket baseTicket, XDocument xmlBase, bool corteDuasPolegadas)
    {
        try
        {
            var opcoes = OpcoesDriver.Analisar(fila);
            var papelAtual = PerfisDnp.NomePapel(baseTicket);

            OpcaoPapel? papel = null;
            string? recurso = null, espacoRec = null, opcao = null, espacoOpcao = null;

            // Tries to set up the strip cut unless the model profile says it does not cut. Those
            // printers fall to the else branch and are treated like a normal photo.
            if (corteDuasPolegadas && PerfisImpressora.Reconhecer(NomeDriver(fila))?.Corte != CorteTirinha.NaoCorta)
            {
                if (opcoes.PapelTirinha is { } anunciada)
                {
                    // Papel de tirinha anunciado pelo driver: só troca se o ticket ainda não está nele.
                    var papelRotulo = anunciada.Nome[(anunciada.Nome.IndexOf(':') + 1)..];
                    // Advertised strip paper is requested only when the ticket's current paper has
                    // another local name, so a ticket already on it is left alone.
                    if (!string.Equals(papelAtual, papelRotulo, StringComparison.Ordinal))
                        papel = anunciada;
                }
                else if (opcoes.CorteTirinha is { } corte)
                {
                    // Without a strip paper, the driver's own cut option is requested, together
                    // with the 15x10 correction if the default paper is wrong.
                    papel = PapelParaCorrigir(fila, baseTicket);
                    recurso = corte.Recurso;
                    espacoRec = corte.EspacoRecurso;
                    opcao = corte.Opcao;
                    espacoOpcao = corte.EspacoOpcao;
                }
                else
                {
                    // No strip paper and no cut option: only the paper correction remains, so the
                    // strip may come out uncut.
                    papel = PapelParaCorrigir(fila, baseTicket);
                }
            }
            else
            {
                // Polaroid (ou tirinha em impressora que não corta): desliga o corte se estiver ligado no padrão.
                papel = PapelParaCorrigir(fila, baseTicket);
                // Applies only when the driver advertises both an "off" option and its namespace.
                if (opcoes.CorteTirinha is { OpcaoDesligada: { } desligada } corte && corte.EspacoDesligada != null)
                {
                    var localLigada = corte.Opcao[(corte.Opcao.IndexOf(':') + 1)..];
                    // The "off" option is requested only if the base XML already has the "on"
                    // option somewhere, matched by the local name after the colon.
                    if (xmlBase.Descendants(XName.Get("Option", Psf))
                            .Any(o => ((string?)o.Attribute("name"))?.EndsWith(":" + localLigada, StringComparison.Ordinal) ?? false))
                    {
                        recurso = corte.Recurso;
                        espacoRec = corte.EspacoRecurso;
                        opcao = desligada;
                        espacoOpcao = corte.EspacoDesligada;
                    }
                }
            }

            // Nothing to change, so the base ticket is returned without a merge.
            if (papel == null && recurso == null) return baseTicket;

            var raiz = new XElement(XName.Get("PrintTicket", Psf),
                new XAttribute(XNamespace.Xmlns + "psf", Psf),
                new XAttribute(XNamespace.Xmlns + "psk", Psk),
                new XAttribute("version", "1"));
            // Holds every qualified name that was requested, so the merged result can be checked
            // for each of them.
            var rotulos = new List<string>();
            if (papel != null) rotulos.Add(AdicionarPapel(raiz, papel));
            // The cut feature is added only when all four parts (resource, option and their
            // namespaces) are known.
            if (recurso != null && opcao != null && espacoRec != null && espacoOpcao != null)
            {
                var nomeRecurso = Qualificar(raiz, recurso, espacoRec, "crt");
                var nomeOpcao = Qualificar(raiz, opcao, espacoOpcao, "cro");
                raiz.Add(new XElement(XName.Get("Feature", Psf),
                    new XAttribute("name", nomeRecurso),
                    new XElement(XName.Get("Option", Psf), new XAttribute("name", nomeOpcao))));
                rotulos.Add(nomeOpcao);
            }

            var stream = new MemoryStream();
            try
            {
                new XDocument(raiz).Save(stream);
                stream.Position = 0;
                var merged = fila.MergeAndValidatePrintTicket(baseTicket, new PrintTicket(stream));
                var ticket = merged.ValidatedPrintTicket;
                string texto;
                using (var check = ticket.GetXmlStream())
                    texto = new StreamReader(check).ReadToEnd();
                // If any requested paper or cut is missing from the merged XML, the whole change
                // is dropped and the printer's own setting is used, rather than sending a
                // half-applied ticket.
                var naoAceitos = rotulos
                    .Where(p => !texto.Contains(p[(p.IndexOf(':') + 1)..], StringComparison.Ordinal))
                    .ToList();
                if (naoAceitos.Count > 0)
                {
                    Log.Aviso($"A impressora {fila.FullName} não aceitou {string.Join(", ", naoAceitos)}; usando a configuração dela.");
                    return baseTicket;
                }
                return ticket;
            }
            finally { stream.Dispose(); }
        }
        catch (Exception ex)
        {
            // Any error while reading the driver options or merging falls back to the base ticket.
            Log.Aviso("Não foi possível ajustar o papel/corte da impressora " + fila.FullName + "; usando a configuração dela.", ex);
            return baseTicket;
        }
    }

    /// <summary>
    /// Papel 15x10 anunciado pelo driver, quando o padrão da impressora está em outro tamanho;
    /// null se o padrão já está certo ou se o driver não tem esse papel.
    /// </summary>
    private static OpcaoPapel? PapelParaCorrigir(PrintQueue fila, PrintTicket baseTicket)
    {
        try
        {
            // Returns null both when the paper is already right and when the driver has no 15x10
            // paper. The info line is logged every time a correction is chosen, so once per ticket
            // built.
            if (PerfisDnp.PapelCerto(baseTicket)) return null;
            var opcoes = OpcoesDriver.Analisar(fila);
            if (opcoes.Papel15x10 is not { } papel15x10)
            {
                Log.Aviso($"A impressora {fila.FullName} está com {PerfisDnp.DescreverPapel(baseTicket)} e o driver não tem o papel 6x4 (15x10): o papel não foi mudado.");
                return null;
            }
            Log.Info($"Papel da impressora {fila.FullName} ajustado para {papel15x10.Texto} nesta impressão (o padrão do Windows estava em outro tamanho).");
            return papel15x10;
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível conferir o papel da impressora.", ex);
            return null;
        }
    }

    /// <summary>Anexa o tamanho de página do driver (largura e altura em mícrons). Retorna o nome qualificado da opção, para conferir o resultado.</summary>
    private static string AdicionarPapel(XElement raiz, OpcaoPapel papel)
    {
        // The paper name is qualified with "pms" (or psk/psf when the name is in those
        // namespaces). xsi and xsd are declared once, because the width and height values carry an
        // xsi:type of xsd:integer.
        var nomeQualificado = Qualificar(raiz, papel.Nome, papel.Espaco, "pms");
        if (raiz.Attribute(XNamespace.Xmlns + "xsi") == null)
            raiz.Add(new XAttribute(XNamespace.Xmlns + "xsi", Xsi));
        if (raiz.Attribute(XNamespace.Xmlns + "xsd") == null)
            raiz.Add(new XAttribute(XNamespace.Xmlns + "xsd", Xsd));
        XNamespace ns = XNamespace.Get(Xsi);
        raiz.Add(new XElement(XName.Get("Feature", Psf),
            new XAttribute("name", "psk:PageMediaSize"),
            new XElement(XName.Get("Option", Psf),
                new XAttribute("name", nomeQualificado),
                new XElement(XName.Get("ScoredProperty", Psf),
                    new XAttribute("name", "psk:MediaSizeWidth"),
                    new XElement(XName.Get("Value", Psf),
                        new XAttribute(ns + "type", "xsd:integer"), papel.LarguraMicrons)),
                new XElement(XName.Get("ScoredProperty", Psf),
                    new XAttribute("name", "psk:MediaSizeHeight"),
                    new XElement(XName.Get("Value", Psf),
                        new XAttribute(ns + "type", "xsd:integer"), papel.AlturaMicrons)))));
        return nomeQualificado;
    }

    /// <summary>Devolve "prefixo:Local" garantindo que o prefixo aponta para o namespace de espaco dado.</summary>
    private static string Qualificar(XElement raiz, string nomeOriginal, string espaco, string prefixoNovo)
    {
        // Only the local part after the first colon is kept. The namespace comes from the espaco
        // argument, not from the old prefix.
        var local = nomeOriginal.Contains(':') ? nomeOriginal[(nomeOriginal.IndexOf(':') + 1)..] : nomeOriginal;
        if (espaco == Psk) return "psk:" + local;
        if (espaco == Psf) return "psf:" + local;

        // Namespace de outro esquema: usa um prefixo que ainda não aponte para outro namespace.
        var prefixo = prefixoNovo;
        var tentativa = 2;
        // Looks for a prefix that is free or already bound to this namespace: "crt", then "crt2",
        // "crt3" and so on. If "pms" is bound to another namespace, "pms2" is used.
        while (raiz.Attribute(XNamespace.Xmlns + prefixo) is { } attr && attr.Value != espaco)
        {
            prefixo = prefixoNovo + tentativa;
            tentativa++;
        }
        // The namespace is declared only when the chosen prefix is not declared yet. An existing
        // binding to the same namespace is reused.
        if (raiz.Attribute(XNamespace.Xmlns + prefixo) == null)
            raiz.Add(new XAttribute(XNamespace.Xmlns + prefixo, espaco));
        return prefixo + ":" + local;
    }

    /// <summary>
    /// Grava o ticket como padrão da fila (UserPrintTicket) e confirma a gravação (Commit).
    /// Devolve se deu certo.
    /// </summary>
    internal static bool AplicarComoPadrao(PrintQueue fila, PrintTicket ticket)
    {
        try
        {
            // Commit sends the change to the spooler, so it persists as the queue's user default.
            // Any error gives false with a warning.
            fila.UserPrintTicket = ticket;
            fila.Commit();
            return true;
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível gravar a configuração de corte como padrão da impressora " + fila.FullName + ".", ex);
            return false;
        }
    }

    /// <summary>Escreve a página (na impressora ou num XPS) com o ticket dado.</summary>
    internal static void Escrever(XpsDocumentWriter escritor, Visual pagina, PrintTicket ticket)
    {
        // The handler hands the same ticket to every part that asks for one. In Imprimir each call
        // gets a new writer, so the handlers do not pile up on one writer.
        escritor.WritingPrintTicketRequired += (_, e) => e.CurrentPrintTicket = ticket;
        escritor.Write(pagina);
    }

    /// <summary>Página com o papel definido pelo próprio driver: imagem no centro, rotacionada se preciso.</summary>
    internal static DrawingVisual MontarPagina(byte[] jpeg, PrintQueue fila, PrintTicket ticket, CalibracaoImpressora calibracao)
    {
        var imagem = new BitmapImage();
        using (var ms = new MemoryStream(jpeg))
        {
            imagem.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the memory stream can be disposed
            // right after.
            imagem.CacheOption = BitmapCacheOption.OnLoad;
            imagem.StreamSource = ms;
            imagem.EndInit();
        }
        // Frozen so the bitmap can be drawn and serialized without depending on the thread that
        // created it.
        imagem.Freeze();

        var capabilities = fila.GetPrintCapabilities(ticket);
        // Size is taken from the ticket's media size, then the driver's imageable extent, then
        // fixed constants. Units are 1/96 inch.
        double largura = ticket.PageMediaSize?.Width ?? capabilities.PageImageableArea?.ExtentWidth ?? 576;
        double altura = ticket.PageMediaSize?.Height ?? capabilities.PageImageableArea?.ExtentHeight ?? 384;
        // After the swap, largura and altura describe the page as it will be seen in the chosen
        // orientation.
        if (ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)
            (largura, altura) = (altura, largura);

        bool imagemEhRetrato = imagem.PixelWidth < imagem.PixelHeight;
        bool paginaEhRetrato = largura < altura;
        // The photo is turned when its orientation differs from the page's. A 1800x1200 photo on a
        // portrait page is rotated 90 degrees.
        bool rotacionar = imagemEhRetrato != paginaEhRetrato;

        // Calibração: escala em % e deslocamento em mm, convertido para pixels independentes
        // de dispositivo (1 mm = 96/25,4).
        var escala = calibracao.Escala / 100.0;
        // Converts millimetres to 1/96-inch units: a 2 mm offset moves the image by 2/25.4*96,
        // about 7.56 units.
        var deslocX = calibracao.DeslocamentoXmm / 25.4 * 96.0;
        var deslocY = calibracao.DeslocamentoYmm / 25.4 * 96.0;

        var pagina = new DrawingVisual();
        using (DrawingContext dc = pagina.RenderOpen())
        {
            // Transform order: first the origin moves to the page centre plus the offset, then the
            // scale, then the rotation. The image is drawn centred on that origin, so scale and
            // rotation act around its centre.
            dc.PushTransform(new TranslateTransform(largura / 2.0 + deslocX, altura / 2.0 + deslocY));
            dc.PushTransform(new ScaleTransform(escala, escala));
            if (rotacionar) dc.PushTransform(new RotateTransform(90));
            // When rotated, the drawing box swaps width and height, so the turned photo still fits
            // the page.
            var (desenhoLargura, desenhoAltura) = rotacionar ? (altura, largura) : (largura, altura);

            // Tamanho real da foto a 300 dpi; página maior que isso não estica a foto.
            var larguraOriginal = imagem.PixelWidth / (double)Formatos.Dpi * 96;
            var alturaOriginal = imagem.PixelHeight / (double)Formatos.Dpi * 96;
            // Warns only when the page is more than 5% larger than the photo on either side.
            if (desenhoLargura > larguraOriginal * 1.05 || desenhoAltura > alturaOriginal * 1.05)
                Log.Aviso($"A página da impressora ({desenhoLargura / 96.0 * 25.4:0} x {desenhoAltura / 96.0 * 25.4:0} mm) é maior que a folha 15x10: a folha sai no tamanho real, no centro.");
            // Each side is capped at the photo's 300-dpi size, so the photo is never stretched
            // beyond it.
            var (desenhoW, desenhoA) = (Math.Min(desenhoLargura, larguraOriginal), Math.Min(desenhoAltura, alturaOriginal));
            dc.DrawImage(imagem, new Rect(-desenhoW / 2.0, -desenhoA / 2.0, desenhoW, desenhoA));
        }
        return pagina;
    }

    /// <summary>
    /// Gera uma pré-visualização da página que será impressa (PNG), um XPS com o PrintTicket
    /// e um resumo em texto, sem imprimir nada. O desenho é o mesmo da impressão real
    /// (<see cref="MontarPagina"/>).
    /// </summary>
    public static string GerarProva(string pasta, string jpegCaminho, bool tirinha)
    {
        Directory.CreateDirectory(pasta);
        var resumo = new List<string>();

        using var servidor = new LocalPrintServer();
        // Escolha automática da impressora.
        using var fila = AbrirFila(servidor, null, out var motivoSemFila);
        if (fila is null) throw new InvalidOperationException(motivoSemFila ?? "Nenhuma impressora de foto encontrada.");
        PrintTicket ticket = CriarTicket(fila, tirinha);

        var jpeg = File.ReadAllBytes(jpegCaminho);
        var pagina = MontarPagina(jpeg, fila, ticket, new CalibracaoImpressora());

        // Uses only the ticket's size or the fixed constants; it does not ask the driver for its
        // imageable area as MontarPagina does.
        double largura = ticket.PageMediaSize?.Width ?? 576;
        double altura = ticket.PageMediaSize?.Height ?? 384;
        if (ticket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)
            (largura, altura) = (altura, largura);

        resumo.Add($"Impressora {fila.FullName}; página {largura / 96 * 25.4:0.0} x {altura / 96 * 25.4:0.0} mm; orientação {ticket.PageOrientation}; {PerfisDnp.DescreverPapel(ticket)}.");

        // Desenha a página e marca a folha de 6x4 polegadas no centro; na tirinha, também a linha do corte.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The magenta background shows any part of the page the photo does not cover.
            dc.DrawRectangle(Brushes.Magenta, null, new Rect(0, 0, largura, altura));
            dc.DrawDrawing(pagina.Drawing);
            // A 6 by 4 inch outline in the page's orientation, centred. On a 576x384 landscape
            // page the outline matches the page exactly.
            var paisagem = largura >= altura;
            var larguraFolha = (paisagem ? 6.0 : 4.0) * 96;
            var alturaFolha = (paisagem ? 4.0 : 6.0) * 96;
            var folha = new Rect((largura - larguraFolha) / 2, (altura - alturaFolha) / 2, larguraFolha, alturaFolha);
            dc.DrawRectangle(null, new Pen(Brushes.Red, 0.5), folha);
            // The blue cut line splits the outline in half across its long side: a horizontal line
            // at mid-height when landscape, a vertical one at mid-width when portrait.
            if (tirinha)
            {
                var linhaCorte = new Pen(Brushes.Blue, 0.5);
                if (paisagem) dc.DrawLine(linhaCorte, new Point(folha.Left, altura / 2), new Point(folha.Right, altura / 2));
                else          dc.DrawLine(linhaCorte, new Point(largura / 2, folha.Top), new Point(largura / 2, folha.Bottom));
            }
        }

        // Rendered at 300 dpi: pixels = units/96*300, so 576 units become 1800 pixels.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Round(largura / 96 * Formatos.Dpi), (int)Math.Round(altura / 96 * Formatos.Dpi), Formatos.Dpi, Formatos.Dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var fs = File.Create(Path.Combine(pasta, tirinha ? "prova_tirinha.png" : "prova_polaroid.png")))
            encoder.Save(fs);

        // XPS de verdade, para conferir o corte gravado no PrintTicket.
        var saida = Path.Combine(pasta, tirinha ? "prova_tirinha.xps" : "prova_polaroid.xps");
        // An existing XPS is deleted first, so the new document does not reuse an old package.
        File.Delete(saida);
        using (var documento = new XpsDocument(saida, FileAccess.ReadWrite))
        {
            var escritor = XpsDocument.CreateXpsDocumentWriter(documento);
            escritor.WritingPrintTicketRequired += (_, e) => e.CurrentPrintTicket = ticket;
            // The XPS gets its own freshly built page, because the first one was already drawn
            // into the preview.
            escritor.Write(MontarPagina(File.ReadAllBytes(jpegCaminho), fila, ticket, new CalibracaoImpressora()));
        }

        // The XPS is opened as a zip. Each part whose name contains PrintTicket or ends in .xml is
        // searched for the cut keywords, and one summary line is added per part.
        using (var arquivo = ZipFile.OpenRead(saida))
        {
            foreach (var entrada in arquivo.Entries.Where(e =>
                         e.FullName.Contains("PrintTicket", StringComparison.OrdinalIgnoreCase) || e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                using var reader = new StreamReader(entrada.Open());
                var xml = reader.ReadToEnd();
                var corteAceito = xml.Contains("CUT_2INCH", StringComparison.Ordinal) ? "CUT_2INCH"
                                  : xml.Contains("CUT_STANDARD", StringComparison.Ordinal) ? "CUT_STANDARD" : "sem corte";
                resumo.Add("Parte " + entrada.FullName + ": " + corteAceito);
            }
        }

        var texto = string.Join(Environment.NewLine, resumo);
        // The same text is written to the .txt file and returned.
        File.WriteAllText(Path.Combine(pasta, tirinha ? "prova_tirinha.txt" : "prova_polaroid.txt"), texto);
        return texto;
    }

    /// <summary>Se esta é a única fila local com este driver.</summary>
    private static bool UnicaDoMesmoDriver(LocalPrintServer servidor, PrintQueue fila)
    {
        try
        {
            // Counts only local queues, not connections. An empty driver name or any error gives
            // false.
            var driver = NomeDriver(fila);
            if (driver.Length == 0) return false;
            var filas = servidor.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local }).ToList();
            var mesmoDriver = filas
                .Count(f => string.Equals(NomeDriver(f), driver, StringComparison.OrdinalIgnoreCase));
            // Disposes every queue it enumerated, including the one that matches the passed queue,
            // which the caller still owns.
            foreach (var outra in filas) outra.Dispose();
            return mesmoDriver == 1;
        }
        catch { return false; }
    }

    private void AtualizarStatus(bool recalcularCorte = false)
    {
        StatusImpressora status;
        // Read before touching the spooler, so the waiting count also shows in the error status.
        var copiasPendentes = CopiasPendentes();
        var esperando = copiasPendentes > 0 ? Plural.Fotos(copiasPendentes) + " esperando a impressora" : null;
        try
        {
            using var servidor = new LocalPrintServer();
            var config = _config();
            using var fila = AbrirFila(servidor, config.Impressora, out var motivoSemFila, _doAssistente);
            if (fila == null)
            {
                var semFila = motivoSemFila ?? "Nenhuma impressora de foto encontrada. Ligue a impressora no USB.";
                status = new StatusImpressora(false, esperando == null ? semFila : semFila + " (" + esperando + ")", copiasPendentes);
            }
            else
            {
                // Refresh loads the current state flags before they are read below.
                fila.Refresh();

                // Fila pausada, com erro, com trabalhos ou offline: tenta reparar e relê o estado se algo mudou.
                if (fila.IsPaused || fila.IsInError || fila.NumberOfJobs > 0
                    || ReparoImpressora.TrabalhaOffline(fila.Name) == true)
                {
                    // Repair is tried only when something looks stuck, and the queue is refreshed
                    // again only if ReparoImpressora reports that it changed something.
                    if (_reparo.Corrigir(servidor, fila, UnicaDoMesmoDriver(servidor, fila)).Count > 0)
                        fila.Refresh();
                }

                var problemas = new List<string>();

                // Also passed into the not-ready status, so the UI can tell a paper problem apart
                // from other problems.
                var foraDePapel = fila.IsOutOfPaper || fila.HasPaperProblem;
                if (fila.IsOffline || fila.IsNotAvailable) problemas.Add("desligada ou desconectada");
                if (foraDePapel) problemas.Add("SEM PAPEL ou problema no papel/fita (troque o rolo; as fotos da fila saem depois sozinhas)");
                if (fila.IsPaperJammed) problemas.Add("papel enroscado");
                if (fila.IsDoorOpened) problemas.Add("tampa aberta");
                if (fila.IsPaused) problemas.Add("fila pausada no Windows (abra Impressoras no Windows e clique em Continuar)");
                if (ReparoImpressora.TrabalhaOffline(fila.Name) == true)
                    problemas.Add("o Windows deixou a impressora offline. " + ComoResolverOffline);
                // The generic "with error" text is added only when no more specific problem was
                // found.
                if (fila.IsInError && problemas.Count == 0) problemas.Add("com erro");

                var pendentes = fila.NumberOfJobs;
                // More than 5 Windows jobs counts as a problem. The count shown adds the Windows
                // jobs and this service's waiting copies.
                if (pendentes > 5) problemas.Add($"{pendentes} impressões presas na fila");
                if (esperando != null) problemas.Add(esperando);

                // Uses the cached cut situation unless this pass was forced by VerificarAgora.
                var (corteSimples, corteLinha) = CorteNoStatus(config, fila, recalcularCorte);
                // A tirinha está guardada porque o corte não foi confirmado: diz ao operador como confirmar.
                if (_tirinhaEsperandoCorte && copiasPendentes > 0 && corteSimples != true)
                    problemas.Add("tirinha esperando a confirmação do corte (" + ComoConfirmarCorte + ")");
                var nomeDriver = NomeDriver(fila);
                var modelo = PerfisImpressora.Descrever(nomeDriver);
                var orientacao = PerfisImpressora.Orientacao(nomeDriver);
                // The status is ready only with no problems at all, so waiting copies alone
                // already make it not ready.
                status = problemas.Count == 0
                    ? new StatusImpressora(true, $"{fila.FullName} ({fila.QueuePort?.Name}, ligada): pronta", pendentes + copiasPendentes, Modelo: modelo, SituacaoCorte: corteLinha, Dica: orientacao, TirinhaGarantida: corteSimples)
                    : new StatusImpressora(false, NomeCurto(fila.FullName) + ": " + string.Join(", ", problemas), pendentes + copiasPendentes, foraDePapel, Modelo: modelo, SituacaoCorte: corteLinha, Dica: orientacao, TirinhaGarantida: corteSimples);

                // StatusImpressora is compared by value, so a problem is logged only when the
                // status text or another field changes, not every 5 seconds.
                if (!status.Ok && status != _ultimoStatus)
                {
                    Log.Aviso($"Impressora {fila.FullName}: " + string.Join(", ", problemas));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao ler o estado da impressora.", ex);
            // A spooler failure still produces a status that carries the waiting count.
            status = new StatusImpressora(false,
                "Não foi possível ler o estado da impressora (o serviço de impressão do Windows pode estar parado).",
                copiasPendentes);
        }

        // The event fires only on change and runs on the worker thread. Subscribers must switch to
        // the UI thread themselves.
        if (status != _ultimoStatus)
        {
            _ultimoStatus = status;
            StatusMudou?.Invoke(status);
        }
    }

    /// <summary>
    /// Situação do corte para o status, guardada por <see cref="IntervaloCorteNoStatus"/>
    /// enquanto a fila (impressora e driver) e as confirmações não mudam.
    /// </summary>
    private (DateTime Quando, string? Chave, object? ConfirmadasOk, bool? Simples, string? Linha) _corteNoStatus;

    private (bool? Simples, string? Linha) CorteNoStatus(ConfigCabine cfg, PrintQueue fila, bool recalcular)
    {
        string? chave = null;
        // If the key cannot be built, the answer is not cached and is recomputed on every call.
        try { chave = ChaveCorte(fila); } catch { }
        // As confirmações são trocadas por um mapa novo a cada mudança: a referência basta.
        var confirmadasOk = cfg.CorteTirinhaConfirmado;
        var cache = _corteNoStatus;
        // The cached answer is reused when the pass is not forced, the queue and driver key is the
        // same, the confirmations are the same dictionary object, and less than 60 seconds have
        // passed.
        if (!recalcular && chave != null && cache.Chave == chave && ReferenceEquals(cache.ConfirmadasOk, confirmadasOk)
            && DateTime.UtcNow - cache.Quando < IntervaloCorteNoStatus)
            return (cache.Simples, cache.Linha);

        bool? simples = null;
        try { simples = CorteTirinhaGarantido(cfg, fila); } catch { }
        string? linha = null;
        try { linha = SituacaoCorte(cfg, fila); } catch { }
        // Stored only when both the key and a result are known. Otherwise the cache is cleared so
        // the next call computes again.
        if (chave != null && simples.HasValue)
            _corteNoStatus = (DateTime.UtcNow, chave, confirmadasOk, simples, linha);
        else
            _corteNoStatus = default;
        return (simples, linha);
    }

    /// <summary>
    /// Nome da impressora sem o sufixo "(Copiar)"/"(Cópia)"/"(Copy)" que o Windows acrescenta
    /// às cópias de uma fila. O nome completo segue para o log e para o diagnóstico.
    /// </summary>
    internal static string NomeCurto(string nome)
    {
        // Removes a trailing copy marker that Windows adds to duplicated queues, with or without a
        // number. "Printer (Cópia 2)" becomes "Printer". If nothing is left, the full name is
        // kept.
        var curto = Regex.Replace(nome, @"\s*\((Copiar|C[óo]pia|Copy)\s*\d*\)\s*$", "", RegexOptions.IgnoreCase).Trim();
        return curto.Length > 0 ? curto : nome;
    }
}
