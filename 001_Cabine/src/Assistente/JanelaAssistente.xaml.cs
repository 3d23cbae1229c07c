/*
 * Runs the print assistant window: it opens a local server whose print and status callbacks feed
 * two print queues, one per chosen printer, and it shows their state. An incoming photo goes first
 * through Imprimir, which drops repeats by session id, and then through Receber, which builds the
 * sheet in memory and asks Escolher which queue gets it, based on the backup or alternate mode and
 * the strip-cut confirmation. Queue events are moved to the UI thread with Dispatcher.BeginInvoke,
 * where they update the status text, the recent list and the saved counters. A two-second timer
 * refreshes the tablet contact and the addresses, and it retries the port while the port is busy.
 * The _carregando flag silences change handlers while the code sets controls itself, and _trava
 * guards the session table and the alternation counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Cabine.App.Impressao;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.Assistente;

/// <summary>Janela do assistente de impressão (no computador da cabine).
/// Escolhe a(s) impressora(s), mostra o status e se o iPad está falando com ela.</summary>
public partial class JanelaAssistente : System.Windows.Window
{
    /// <summary>
    /// Placeholder shown first in both combo boxes; selecting it is stored as a null printer in the
    /// config.
    /// </summary>
    private const string Nenhuma = "(nenhuma)";
    /// <summary>
    /// Per-user Run key: a value named IxtaLiaAssistente here, holding the quoted executable
    /// path, makes Windows start the assistant at login.
    /// </summary>
    private const string ChaveIniciar = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Loaded once and shared by every handler; each change is written back with Salvar right away,
    /// not only on close.
    /// </summary>
    private readonly ConfigAssistente _cfg = ConfigAssistente.Carregar();
    /// <summary>
    /// Bound to ListaImpressoes; Registrar keeps the newest line first and at most 12 lines.
    /// </summary>
    private readonly ObservableCollection<string> _ultimas = new();
    private readonly System.Windows.Threading.DispatcherTimer _relogio = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Each service gets its own pending folder and reads its config through a lambda, so it sees
    /// the printer name the user picks later.
    /// </summary>
    private readonly ServicoImpressao _principal, _secundaria;
    /// <summary>
    /// Guards _sessoes and _vez, which Imprimir and Escolher touch from the server callbacks rather
    /// than through the dispatcher.
    /// </summary>
    private readonly object _trava = new();
    /// <summary>
    /// Maps a session id to its first result; entries older than 10 minutes are purged on each new
    /// request.
    /// </summary>
    private readonly Dictionary<string, SessaoRecebida> _sessoes = new();
    /// <summary>
    /// Null while the port is not open; the timer and MostrarContato read null as "port closed,
    /// show the warning".
    /// </summary>
    private ServidorAssistente? _servidor;
    /// <summary>
    /// MinValue means the tablet has never made contact since the window opened.
    /// </summary>
    private DateTime _ultimoContato = DateTime.MinValue;
    private string _ipDoIpad = "";
    /// <summary>
    /// Counts photos in alternate mode; an odd value sends to the principal printer, an even value
    /// to the secondary one.
    /// </summary>
    private int _vez;
    /// <summary>
    /// Non-null while the port is busy; it also makes the error get logged only on the first failed
    /// attempt.
    /// </summary>
    private string? _avisoPorta;
    /// <summary>
    /// Advances only while _servidor is null, because of the short-circuit in the timer test.
    /// </summary>
    private int _toquesRelogio;
    /// <summary>
    /// True during construction and during programmatic control changes, so the SelectionChanged,
    /// Checked and Unchecked handlers do not save.
    /// </summary>
    private bool _carregando = true;

    public JanelaAssistente()
    {
        InitializeComponent();

        // The config is passed as a lambda, not as a value, so a later combo box change reaches
        // the running service.
        _principal = new ServicoImpressao(() => _cfg.ConfigPrincipal,
            System.IO.Path.Combine(ConfigAssistente.Pasta, "Pendentes", "principal"), doAssistente: true);
        _secundaria = new ServicoImpressao(() => _cfg.ConfigSecundaria,
            System.IO.Path.Combine(ConfigAssistente.Pasta, "Pendentes", "secundaria"), doAssistente: true);
        // Status events can come off the UI thread; the printer name is read when the update runs,
        // so a printer cleared meanwhile blanks its text.
        _principal.StatusMudou += s => Dispatcher.BeginInvoke(() => MostrarStatus(TxtStatusPrincipal, s, _cfg.ConfigPrincipal.Impressora));
        _secundaria.StatusMudou += s => Dispatcher.BeginInvoke(() => MostrarStatus(TxtStatusSecundaria, s, _cfg.ConfigSecundaria.Impressora));
        // A job the service gave up on is only reported in the recent list and is not counted.
        _principal.TrabalhoDesistido += (nome, copias) => Dispatcher.BeginInvoke(()
            => Registrar($"Não saiu: {nome} ({copias} cópia(s)). Confira a impressora principal."));
        _secundaria.TrabalhoDesistido += (nome, copias) => Dispatcher.BeginInvoke(()
            => Registrar($"Não saiu: {nome} ({copias} cópia(s)). Confira a impressora secundária."));
        // Both printers feed the same counter, and only jobs that actually printed are counted.
        _principal.TrabalhoEntregue += (_, copias) => Dispatcher.BeginInvoke(() => ContarEntregue(copias));
        _secundaria.TrabalhoEntregue += (_, copias) => Dispatcher.BeginInvoke(() => ContarEntregue(copias));

        // Shows the last known status at once, before the services raise any event.
        MostrarStatus(TxtStatusPrincipal, _principal.UltimoStatus, _cfg.ConfigPrincipal.Impressora);
        MostrarStatus(TxtStatusSecundaria, _secundaria.UltimoStatus, _cfg.ConfigSecundaria.Impressora);

        ListaImpressoes.ItemsSource = _ultimas;
        TxtCodigo.Text = _cfg.Codigo[..3] + " " + _cfg.Codigo[3..];
        MostrarEnderecos();

        // Runs while _carregando is still true, so filling the combo boxes and checking the radio
        // button do not fire saves.
        CarregarImpressoras();
        (_cfg.ModoSecundaria == "alternar" ? RbAlternar : RbReserva).IsChecked = true;
        ChkIniciar.IsChecked = IniciaComWindows();
        MostrarContador();
        // From here on, user edits to the controls are persisted.
        _carregando = false;
        AtualizarModo();

        // Only fills an empty status; the "no printer installed" text from CarregarImpressoras is
        // kept.
        if (_cfg.ConfigPrincipal.Impressora == null && string.IsNullOrEmpty(TxtStatusPrincipal.Text))
            TxtStatusPrincipal.Text = "Escolha a impressora que vai imprimir as fotos do iPad.";

        // A busy port leaves _servidor null, and the timer then retries.
        AbrirPorta();

        _relogio.Tick += (_, _) =>
        {
            // Se a porta estava ocupada (outro assistente aberto), tenta de novo por conta
            // própria: o admin não precisa mexer em nada para o assistente voltar a funcionar.
            if (_servidor == null && ++_toquesRelogio % 5 == 0) AbrirPorta();
            MostrarContato();
            MostrarEnderecos(); // Wi-Fi ligado depois de abrir o assistente também aparece.
        };
        _relogio.Start();
    }

    /// <summary>Abre a porta do iPad. Se outro programa a estiver usando, avisa na janela e
    /// tenta de novo sozinho.</summary>
    private void AbrirPorta()
    {
        // Declared outside the try so the catch can dispose a server that was built but failed to
        // start.
        ServidorAssistente? iniciando = null;
        try
        {
            // The callbacks are set before Iniciar, so a request that arrives right after the
            // start finds them in place.
            iniciando = new ServidorAssistente(_cfg.Porta)
            {
                AoImprimir = Imprimir,
                AoStatus = Status,
            };
            // Contact may come off the UI thread; the tablet's IP is shown.
            iniciando.Contato += ip => Dispatcher.BeginInvoke(() =>
            {
                _ultimoContato = DateTime.Now;
                _ipDoIpad = ip;
                MostrarContato();
            });
            iniciando.Iniciar();
            // Assigned only after Iniciar succeeds, so a failed start keeps _servidor null and the
            // retry stays active.
            _servidor = iniciando;
            // Logs the recovery only when an earlier attempt had failed.
            if (_avisoPorta != null) Log.Info($"A porta {_cfg.Porta} ficou livre: o assistente voltou a ouvir a rede.");
            _avisoPorta = null;
            MostrarContato();
        }
        catch (Exception ex)
        {
            try { iniciando?.Dispose(); } catch { }
            if (_avisoPorta == null) Log.Erro($"A porta {_cfg.Porta} já está em uso.", ex);
            // The 10 seconds match the retry: every fifth timer tick of 2 s while the port is
            // closed.
            _avisoPorta = $"A porta {_cfg.Porta} deste computador já está em uso por outro programa. Feche o outro programa: o assistente tenta de novo sozinho a cada 10 segundos.";
            TxtIpad.Text = _avisoPorta;
            LuzIpad.Fill = System.Windows.Media.Brushes.OrangeRed;
        }
    }

    /// <summary>
    /// Called on the UI thread for each delivered job; the counter is saved at once, so a crash
    /// loses nothing already printed.
    /// </summary>
    private void ContarEntregue(int copias)
    {
        // O contador conta o que SAIU, não o que entrou na fila.
        _cfg.Contar(copias);
        _cfg.Salvar();
        MostrarContador();
    }

    /// <summary>
    /// Recebe a foto do iPad, monta a folha e coloca na fila da impressora escolhida.
    /// </summary>
    private (RespostaImpressao resposta, ServicoImpressao? servico) Receber(
        string formatoNome, int copias, string? nome, byte[] foto, string ip)
    {
        // Formato returns null for an unknown name, and the request is rejected with 400 before
        // any printer is chosen.
        var formato = FolhaImpressao.Formato(formatoNome);
        if (formato == null)
            return (new RespostaImpressao(400, false, "Formato da foto desconhecido."), null);
        // Copies are bounded to 1 to 6: 0 or -2 becomes 1, 9 becomes 6, 3 stays 3.
        copias = Math.Clamp(copias <= 0 ? 1 : copias, 1, 6);
        // Only strips depend on the cut confirmation; every other format ignores it in Escolher
        // and below.
        var tirinha = Formatos.UsaCorteDuasPolegadas(formato.Value);

        var (servico, alvoConfig, qual) = Escolher(tirinha);
        // 409 when no printer is set at all; no session is kept, because the service is null.
        if (servico == null || alvoConfig == null)
            return (new RespostaImpressao(409, false, "Escolha a impressora no assistente de impressão (no computador)."), null);

        // A folha é montada aqui, em memória. Se a foto for ilegível, recusa o envio.
        byte[] jpeg;
        // The whole sheet is built before queueing, so an unreadable photo never reaches a queue.
        try { jpeg = FolhaImpressao.Montar(foto, formato.Value); }
        catch (Exception ex)
        {
            Log.Aviso("Foto do iPad ilegível.", ex);
            return (new RespostaImpressao(422, false, "Não deu para ler a foto. Tente de novo."), null);
        }
        // The job name is the arrival time plus the trimmed client name when one is given, such as
        // "iPad 14:03:27" with no name.
        var nomeTrabalho = $"iPad {DateTime.Now:HH:mm:ss}" + (string.IsNullOrWhiteSpace(nome) ? "" : " " + nome.Trim());
        servico.Enfileirar(new TrabalhoImpressao(jpeg, formato.Value, copias, nomeTrabalho));

        // Only an explicit false counts as waiting; a null guarantee is treated like a confirmed
        // one here.
        var esperaCorte = tirinha && servico.UltimoStatus.TirinhaGarantida == false;
        Log.Info($"Foto do iPad {ip} na fila da impressora {qual} ({alvoConfig}): {formato}, {copias} cópia(s){(esperaCorte ? ", esperando a confirmação do corte" : "")}.");
        Dispatcher.BeginInvoke(() => Registrar($"{DateTime.Now:HH:mm}  {NomeFormato(formato.Value)} · {copias} cópia(s) · {qual}"
            + (esperaCorte ? " · esperando a confirmação do corte" : "")));
        // Chegou ao assistente e ficou na fila: o iPad já pode dar por entregue.
        if (esperaCorte) return (new RespostaImpressao(200, true,
            "A tirinha ficou guardada no computador: falta confirmar no assistente que a impressora corta a tirinha ao meio. Depois da confirmação ela sai sozinha. Não precisa imprimir de novo.",
            alvoConfig, true), servico);

        // The service is returned with the response so Imprimir can remember which queue holds the
        // photo.
        return (new RespostaImpressao(200, true, "Foto enviada para a impressora.", alvoConfig), servico);
    }

    private (ServicoImpressao? servico, string? nome, string qual) Escolher(bool tirinha)
    {
        var (servico, nome, qual) = Escolher();
        // Tirinha só sai de impressora com o corte de 2 polegadas confirmado no assistente: por isso,
        // se a escolhida não teve o corte garantido mas a outra teve, manda para ela.
        // Se nenhuma teve garantia, fica na escolhida, que guarda as tirinhas até o corte
        // ser confirmado.
        // Se a outra impressora está parada (sem papel, sem tinta ou travada), a tirinha fica
        // na escolhida.
        if (!tirinha || servico == null || servico.UltimoStatus.TirinhaGarantida != false)
            return (servico, nome, qual);
        // The other queue is the one this method may redirect the strip to.
        var outroServico = servico == _principal ? _secundaria : _principal;
        // A null name means the other printer is not configured, and then it never takes the
        // strip.
        var outroNome = outroServico == _principal ? _cfg.ConfigPrincipal.Impressora : _cfg.ConfigSecundaria.Impressora;
        // Example: strip, principal chosen with false, secondary with true and not stopped, so the
        // strip goes to the secondary.
        if (outroNome != null && outroServico.UltimoStatus.TirinhaGarantida == true && !Parada(outroServico))
            return (outroServico, outroNome, outroServico == _principal ? "principal" : "secundária");
        return (servico, nome, qual);
    }

    private (ServicoImpressao? servico, string? nome, string qual) Escolher()
    {
        // Reads the config and advances _vez under the lock, so two photos arriving together get
        // different turns.
        lock (_trava)
        {
            var principal = _cfg.ConfigPrincipal.Impressora;
            var secundaria = _cfg.ConfigSecundaria.Impressora;
            // No printer at all: the null service makes Receber answer 409.
            if (principal == null && secundaria == null) return (null, null, "");
            // With a single printer the mode is ignored and that printer always gets the photo.
            if (secundaria == null) return (_principal, principal, "principal");
            if (principal == null) return (_secundaria, secundaria, "secundária");
            // Alternar: vão nas duas, uma pra cada foto. Mas uma impressora parada (sem papel,
            // sem tinta, travada) NÃO alterna para ninguém: a foto espera na livre, e a
            // parada assume quando voltar.
            if (_cfg.ModoSecundaria == "alternar")
            {
                // First photo: _vez 1, principal; second: 2, secondary. The counter advances even
                // when a stopped printer forces a swap.
                _vez++;
                var usaSecundaria = _vez % 2 == 0;
                // A swap happens only when the other printer is running; if both are stopped the
                // photo stays with the one whose turn it is.
                if (usaSecundaria && Parada(_secundaria) && !Parada(_principal)) usaSecundaria = false;
                if (!usaSecundaria && Parada(_principal) && !Parada(_secundaria)) usaSecundaria = true;
                return usaSecundaria
                    ? (_secundaria, secundaria, "secundária")
                    : (_principal, principal, "principal");
            }
            // Reserva: principal toda vez; a secundária só se a principal estiver parada.
            return Parada(_principal) && !Parada(_secundaria)
                ? (_secundaria, secundaria, "secundária")
                : (_principal, principal, "principal");
        }
    }

    /// <summary>
    /// Stopped means out of paper, or not Ok with a message other than one starting with
    /// "Verificando", so a printer still being checked is not skipped.
    /// </summary>
    private static bool Parada(ServicoImpressao servico)
    {
        var status = servico.UltimoStatus;
        return status.SemPapel || (!status.Ok && !status.Mensagem.StartsWith("Verificando",
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the anonymous status object the server returns; pronta is true when at least one
    /// printer is chosen.
    /// </summary>
    private object Status(string? codigo)
    {
        return new
        {
            ok = true,
            codigo = codigo is null ? (bool?)null : ServidorAssistente.CodigoConfere(codigo, _cfg.Codigo),
            nome = "IxtaLia Assistente de Impressão",
            computador = Environment.MachineName,
            versao = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            principal = _cfg.ConfigPrincipal.Impressora,
            secundaria = _cfg.ConfigSecundaria.Impressora,
            pronta = _cfg.ConfigPrincipal.Impressora != null || _cfg.ConfigSecundaria.Impressora != null,
            impressasHoje = ImpressasDeHoje,
            // Cada impressora configurada com o seu estado.
            impressoras = new object?[]
            {
                EstadoFila("principal", _cfg.ConfigPrincipal.Impressora, _principal),
                EstadoFila("secundaria", _cfg.ConfigSecundaria.Impressora, _secundaria),
            }.Where(e => e != null).ToArray(),
        };
    }

    /// <summary>
    /// Returns null for an unconfigured printer; Status then filters it out, so the array holds
    /// zero, one or two entries.
    /// </summary>
    private static object? EstadoFila(string qual, string? nome, ServicoImpressao servico)
    {
        if (nome == null) return null;
        var st = servico.UltimoStatus;
        return new { qual, nome, ok = st.Ok, semPapel = st.SemPapel,
            mensagem = st.Mensagem, tirinhaLiberada = st.TirinhaGarantida };
    }

    // ---------- Interface ----------

    private void CarregarImpressoras()
    {
        var lista = ServicoImpressao.ListarImpressoras();
        // The placeholder always comes first, so "none" can be chosen even when printers exist.
        var itens = new List<string> { Nenhuma };
        itens.AddRange(lista);
        // Mantém na lista a impressora salva mesmo se o driver estiver offline agora.
        foreach (var atual in new[] { _cfg.ConfigPrincipal.Impressora, _cfg.ConfigSecundaria.Impressora })
            if (atual != null && !itens.Contains(atual)) itens.Add(atual);

        // Saves and restores the flag instead of setting it false, so a call during construction
        // does not end the load state early.
        var era = _carregando;
        _carregando = true;
        // Both combo boxes share one list; the same printer may be picked in both, and
        // Impressora_Mudou clears the secondary then.
        CmbPrincipal.ItemsSource = itens;
        CmbSecundaria.ItemsSource = itens;
        CmbPrincipal.SelectedItem = _cfg.ConfigPrincipal.Impressora ?? Nenhuma;
        CmbSecundaria.SelectedItem = _cfg.ConfigSecundaria.Impressora ?? Nenhuma;
        _carregando = era;

        // Overwrites the principal status with an install hint when Windows lists no printers.
        if (lista.Count == 0)
            TxtStatusPrincipal.Text = "Nenhuma impressora instalada neste computador. Instale o driver da impressora e toque em Atualizar a lista.";
    }

    private void Impressora_Mudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes the code makes itself.
        if (_carregando) return;
        var principal = CmbPrincipal.SelectedItem as string;
        var secundaria = CmbSecundaria.SelectedItem as string;
        _cfg.ConfigPrincipal.Impressora = principal == Nenhuma ? null : principal;
        // Example: both combo boxes on the same printer gives principal = that printer and
        // secundaria = null.
        _cfg.ConfigSecundaria.Impressora = secundaria == Nenhuma || secundaria == principal ? null : secundaria;
        if (secundaria != Nenhuma && secundaria == principal)
        {
            _carregando = true;
            CmbSecundaria.SelectedItem = Nenhuma; // a mesma impressora não pode ser as duas
            _carregando = false;
        }
        _cfg.Salvar();
        // "Verificando…" stands until the next status event; Parada does not count a printer in
        // this state as stopped.
        TxtStatusPrincipal.Text = _cfg.ConfigPrincipal.Impressora == null ? "Escolha a impressora que vai imprimir as fotos do iPad." : "Verificando a impressora…";
        TxtStatusSecundaria.Text = _cfg.ConfigSecundaria.Impressora == null ? "" : "Verificando a impressora…";
        AtualizarModo();
        AtualizarBotoesCorte();
        // Both are re-checked, since either one's selected printer may have changed.
        _principal.VerificarAgora();
        _secundaria.VerificarAgora();
    }

    private void AtualizarModo() => PainelModo.Visibility =
        _cfg.ConfigSecundaria.Impressora != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Checked fires only for the newly checked button; the strings written here are the ones
    /// Escolher and the constructor compare.
    /// </summary>
    private void Modo_Mudou(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_carregando) return;
        _cfg.ModoSecundaria = RbAlternar.IsChecked == true ? "alternar" : "reserva";
        _cfg.Salvar();
    }

    private void MostrarStatus(System.Windows.Controls.TextBlock alvo, StatusImpressora st, string? impressora)
    {
        // No printer chosen: the text is cleared and the colour is left as it was.
        if (impressora == null) { alvo.Text = ""; return; }
        // Example: no paper and 2 jobs waiting gives "Sem papel. <message> · 2 na fila" in orange.
        var txt = st.SemPapel ? "Sem papel. " + st.Mensagem : st.Mensagem;
        if (st.TrabalhosNaFila > 0) txt += $" · {st.TrabalhosNaFila} na fila";
        alvo.Text = txt;
        alvo.Foreground = st.Ok && !st.SemPapel
            ? (System.Windows.Media.Brush)FindResource("TurquesaClaro")
            : System.Windows.Media.Brushes.Orange;
        // The status carries the cut guarantee, so the cut buttons are refreshed on every status
        // change.
        AtualizarBotoesCorte();
    }

    /// <summary>O botão "a impressora corta a tirinha" aparece enquanto a impressora não tem o
    /// corte de 2 polegadas garantido.</summary>
    private void AtualizarBotoesCorte()
    {
        BtnCortePrincipal.Visibility = PrecisaConfirmarCorte(_cfg.ConfigPrincipal, _principal)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        BtnCorteSecundaria.Visibility = PrecisaConfirmarCorte(_cfg.ConfigSecundaria, _secundaria)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Only an explicit false shows the button; a null guarantee hides it.
    /// </summary>
    private static bool PrecisaConfirmarCorte(Cabine.Core.Config.ConfigCabine config, ServicoImpressao servico)
        => config.Impressora != null && servico.UltimoStatus.TirinhaGarantida == false;

    private void CortePrincipal_Click(object sender, System.Windows.RoutedEventArgs e)
        => ConfirmarCorte(_principal, _cfg.ConfigPrincipal);

    private void CorteSecundaria_Click(object sender, System.Windows.RoutedEventArgs e)
        => ConfirmarCorte(_secundaria, _cfg.ConfigSecundaria);

    private void ConfirmarCorte(ServicoImpressao servico, Cabine.Core.Config.ConfigCabine config)
    {
        var ok = System.Windows.MessageBox.Show(
            "A tirinha sai em duas tiras: a impressora precisa cortar a folha 10x15 ao meio (corte de 2 polegadas).\n\n" +
            "Confirme só se você já viu esta impressora cortar a tirinha. Sem o corte, as tirinhas ficam esperando e não saem inteiras.\n\n" +
            "Esta impressora corta a tirinha ao meio?",
            "IxtaLia · Corte da tirinha", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        // Stops on No, or if the printer was cleared while the dialog was open.
        if (ok != System.Windows.MessageBoxResult.Yes || config.Impressora == null) return;

        // Procura a fila do Windows desta impressora para confirmar o corte nela.
        try
        {
            // Finds the Windows queue among local printers and connections by comparing FullName,
            // ignoring case, with the saved name.
            using var servidor = new System.Printing.LocalPrintServer();
            using var filas = servidor.GetPrintQueues(new[]
            {
                System.Printing.EnumeratedPrintQueueTypes.Local,
                System.Printing.EnumeratedPrintQueueTypes.Connections,
            });
            using var fila = filas.FirstOrDefault(f => string.Equals(f.FullName, config.Impressora, StringComparison.OrdinalIgnoreCase));
            // The queues that are not this printer's are released now; fila goes at the end.
            foreach (var outra in filas) if (outra != fila) outra.Dispose();
            if (fila is null)
            {
                System.Windows.MessageBox.Show("A impressora não está ligada ou foi removida do Windows.", "IxtaLia");
                return;
            }
            // The confirmation is stored in the config and saved; VerificarAgora then refreshes
            // the status that Escolher and the buttons read.
            servico.ConfirmarCorteTirinha(config, fila, true);
            _cfg.Salvar();
            servico.VerificarAgora();
            AtualizarBotoesCorte();
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível confirmar o corte da tirinha.", ex);
            System.Windows.MessageBox.Show("Não foi possível falar com a impressora agora. Tente de novo.", "IxtaLia");
        }
    }

    private void Atualizar_Click(object sender, System.Windows.RoutedEventArgs e) => CarregarImpressoras();

    private void Zerar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("Zerar o contador de impressões (hoje e total)?", "IxtaLia",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // Both counters are reset and saved at once, after confirmation.
        _cfg.ImpressasHoje = 0;
        _cfg.TotalImpressas = 0;
        _cfg.Salvar();
        MostrarContador();
    }

    /// <summary>
    /// The today count holds only if DiaContagem is today's date as yyyy-MM-dd, so a count left
    /// from an earlier day reads as 0 without being written. The window and /status both show it.
    /// </summary>
    private int ImpressasDeHoje =>
        _cfg.DiaContagem == DateTime.Now.ToString("yyyy-MM-dd") ? _cfg.ImpressasHoje : 0;

    private void MostrarContador()
    {
        TxtHoje.Text = ImpressasDeHoje.ToString("N0");
        TxtTotal.Text = _cfg.TotalImpressas.ToString("N0");
    }

    private void Registrar(string linha)
    {
        // Newest line at the top; the oldest lines are dropped beyond 12.
        _ultimas.Insert(0, linha);
        while (_ultimas.Count > 12) _ultimas.RemoveAt(_ultimas.Count - 1);
        TxtNenhuma.Visibility = _ultimas.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void MostrarContato()
    {
        // Port closed: shows the busy warning, if there is one, and leaves the contact text alone
        // otherwise.
        if (_servidor == null)
        {
            if (_avisoPorta != null)
            {
                TxtIpad.Text = _avisoPorta;
                LuzIpad.Fill = System.Windows.Media.Brushes.OrangeRed;
            }
            return;
        }
        var passado = DateTime.Now - _ultimoContato;
        // Three states: no contact yet, contact under 2 minutes ago (online), or older (last
        // contact time).
        if (_ultimoContato == DateTime.MinValue)
        {
            TxtIpad.Text = "Esperando o iPad… (no app do iPad: painel › Impressão › Pelo computador)";
            LuzIpad.Fill = (System.Windows.Media.Brush)FindResource("Borda");
        }
        else if (passado < TimeSpan.FromMinutes(2))
        {
            // Seconds are at least 1: a contact 0.3 s ago shows "1 s", one 45.8 s ago shows "45
            // s".
            TxtIpad.Text = $"Online: {_ipDoIpad} · falou com o assistente há {Math.Max(1, (int)passado.TotalSeconds)} s";
            LuzIpad.Fill = (System.Windows.Media.Brush)FindResource("Turquesa");
        }
        else
        {
            TxtIpad.Text = $"Último contato: {_ipDoIpad} às {_ultimoContato:HH:mm}";
            LuzIpad.Fill = System.Windows.Media.Brushes.Goldenrod;
        }
    }

    private void MostrarEnderecos()
    {
        // Prefere o endereço do Wi-Fi e ignora VPN e adaptadores virtuais.
        var enderecos = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();

        TxtEndereco.Text = enderecos.Count > 0 ? enderecos[0] : "sem rede";
        TxtOutrosEnderecos.Text = enderecos.Count > 1 ? "Outros endereços: " + string.Join(", ", enderecos.Skip(1)) : "";
        TxtOutrosEnderecos.Visibility = enderecos.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Without a network this text replaces the contact text, which the timer writes just
        // before on each tick.
        if (enderecos.Count == 0)
            TxtIpad.Text = "Este computador não está em nenhuma rede. Ligue o Wi-Fi (o mesmo do iPad).";
    }

    /// <summary>
    /// Any format not listed falls to "10x15 horizontal".
    /// </summary>
    private static string NomeFormato(FormatoArte f) => f switch
    {
        FormatoArte.Tirinha => "Tirinha",
        FormatoArte.Polaroid => "Polaroid",
        FormatoArte.Vertical10x15 => "10x15",
        _ => "10x15 horizontal",
    };

    /// <summary>
    /// The checkbox starts from the registry, not from the config, so it follows changes made
    /// outside the app.
    /// </summary>
    private static bool IniciaComWindows()
    {
        using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveIniciar);
        return chave?.GetValue("IxtaLiaAssistente") != null;
    }

    private void Iniciar_Mudou(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_carregando) return;
        try
        {
            // The path is quoted so a folder with spaces still starts; a failure is only logged
            // and the checkbox stays as clicked.
            using var chave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveIniciar)!;
            if (ChkIniciar.IsChecked == true) chave.SetValue("IxtaLiaAssistente", $"\"{Environment.ProcessPath}\"");
            else chave.DeleteValue("IxtaLiaAssistente", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Aviso("Não foi possível mudar o início com o Windows.", ex); }
    }

    /// <summary>Um envio recebido: quando chegou, o que foi respondido e a fila em que ficou.</summary>
    private sealed record SessaoRecebida(DateTime Quando, RespostaImpressao? Resposta, ServicoImpressao? Servico);

    /// <summary>Recebimento idempotente: a resposta fica guardada para a mesma sessão repetida
    /// durante 10 minutos. Se a resposta não chegar ao iPad, ele pode repetir o pedido sem que
    /// a foto entre duas vezes na fila.</summary>
    private RespostaImpressao Imprimir(string codigo, string formatoNome, int copias, string? nome, string? sessao, byte[] foto, string ip)
    {
        if (!ServidorAssistente.CodigoConfere(codigo, _cfg.Codigo))
        {
            Log.Aviso($"Pedido de impressão com o código errado (iPad {ip}).");
            return new RespostaImpressao(403, false, "Código errado. Confira o código na tela do assistente.");
        }
        // A blank session turns off deduplication: every request is handled as new.
        var chave = string.IsNullOrWhiteSpace(sessao) ? null : sessao;
        if (chave is not null)
        {
            lock (_trava)
            {
                // Expired entries are purged on each call, so the table only holds sessions from
                // the last 10 minutes.
                foreach (var antiga in _sessoes
                    .Where(k => DateTime.Now - k.Value.Quando > TimeSpan.FromMinutes(10))
                    .Select(k => k.Key).ToList())
                    _sessoes.Remove(antiga);
                if (_sessoes.TryGetValue(chave, out var anterior))
                    return RespostaRepetida(anterior, chave, ip);
                // Reserves the id with a null response before the slow work, so a repeat arriving
                // meanwhile gets the "still arriving" answer.
                _sessoes[chave] = new SessaoRecebida(DateTime.Now, null, null);
            }
        }

        (RespostaImpressao resposta, ServicoImpressao? servico)? recebido = null;
        try
        {
            // Receber runs outside the lock, so building one sheet does not hold up other
            // requests.
            recebido = Receber(formatoNome, copias, nome, foto, ip);
            return recebido.Value.resposta;
        }
        finally
        {
            // Sem foto na fila: libera o identificador para uma nova tentativa.
            // Se a foto ficou na fila (ou esperando o corte), guarda a resposta para o pedido repetido.
            if (chave is not null)
                lock (_trava)
                {
                    // Only a queued photo (response and service set) is remembered; 400, 409, 422
                    // or an exception removes the entry, so a retry is processed fresh.
                    if (recebido is { resposta: not null, servico: not null })
                        _sessoes[chave] = new SessaoRecebida(DateTime.Now, recebido.Value.resposta, recebido.Value.servico);
                    else _sessoes.Remove(chave);
                }
        }
    }

    /// <summary>Responde a um pedido repetido com o resultado do primeiro envio. Se o primeiro
    /// ainda não terminou de montar a foto, pede para repetir: imprimir a mesma cópia duas vezes
    /// é pior do que pedir dois segundos.</summary>
    private static RespostaImpressao RespostaRepetida(SessaoRecebida anterior, string sessao, string ip)
    {
        // The first request is still inside Receber; a 409 asks the tablet to try again instead of
        // queueing a second copy.
        if (anterior.Resposta == null)
        {
            Log.Info($"Pedido repetido da sessão {sessao} (iPad {ip}) enquanto a primeira ainda chegava.");
            return new RespostaImpressao(409, false,
                "Esta foto ainda está chegando ao computador. Toque em Imprimir de novo daqui a alguns segundos.");
        }
        // Repeats the held-strip answer while that queue's guarantee is not true; once confirmed
        // it falls through to "already in the queue".
        if (anterior.Resposta.Guardada && anterior.Servico?.UltimoStatus.TirinhaGarantida != true)
        {
            Log.Info($"Pedido repetido da sessão {sessao} (iPad {ip}): a tirinha continua esperando a confirmação do corte.");
            return anterior.Resposta;
        }
        Log.Info($"Pedido repetido da sessão {sessao} (iPad {ip}): já estava na fila.");
        return new RespostaImpressao(200, true, "Esta foto já estava na fila da impressora.", anterior.Resposta.Impressora);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Sums the jobs still waiting in both queues, as last reported.
        var naFila = _principal.UltimoStatus.TrabalhosNaFila + _secundaria.UltimoStatus.TrabalhosNaFila;
        if (naFila > 0 && System.Windows.MessageBox.Show(
            $"Ainda há {naFila} foto(s) na fila de impressão. Fechar o assistente mesmo assim?\n\n" +
            "As que não saíram voltam a ser tentadas quando o assistente abrir de novo.",
            "IxtaLia", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            // Anything but Yes cancels the close, and the window stays open.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped first, so a tick cannot reopen the port after the server is
        // disposed.
        _relogio.Stop();
        _servidor?.Dispose();
        _principal.Dispose();
        _secundaria.Dispose();
        // The config is saved last, after the services are disposed.
        _cfg.Salvar();
        base.OnClosed(e);
    }
}
