using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Printing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cabine.Assistente;

/// <summary>
/// O assistente: painel na janela com duas impressoras, modo de uso e contador de impressões.
/// </summary>
public partial class JanelaAssistente : Window
{
    private const string Nenhuma = "(nenhuma)";
    private const string ChaveIniciar = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly ConfigAssistente _cfg = ConfigAssistente.Carregar();
    private readonly Cabine.App.Impressao.ServicoImpressao _principal;
    private readonly Cabine.App.Impressao.ServicoImpressao _secundaria;
    private readonly ServidorAssistente? _servidor;
    private readonly ObservableCollection<string> _ultimas = [];
    private readonly DispatcherTimer _relogio = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly object _trava = new();

    // Pedidos com número de sessão: foto que repete não sai duas vezes.
    private readonly Dictionary<string, DateTime> _sessoes = [];

    // Revezamento do modo "alternar".
    private int _vez;

    // Contato do iPad (diagnóstico na tela).
    private DateTime _ultimoContato = DateTime.MinValue;
    private string _ipDoIpad = "";
    private bool _carregando = true;

    public JanelaAssistente()
    {
        InitializeComponent();

        _principal = new(() => _cfg.ConfigPrincipal) { PastaPendentes = Path.Combine(ConfigAssistente.Pasta, "Pendentes", "principal") };
        _secundaria = new(() => _cfg.ConfigSecundaria) { PastaPendentes = Path.Combine(ConfigAssistente.Pasta, "Pendentes", "secundaria") };
        _principal.StatusMudou += s => Dispatcher.BeginInvoke(() => MostrarStatus(TxtStatusPrincipal, s, _cfg.ConfigPrincipal.Impressora));
        _secundaria.StatusMudou += s => Dispatcher.BeginInvoke(() => MostrarStatus(TxtStatusSecundaria, s, _cfg.ConfigSecundaria.Impressora));
        _principal.TrabalhoDesistido += (nome, copias) => Dispatcher.BeginInvoke(() =>
            Registrar($"Não saiu: {nome} ({copias} cópia(s)). Confira a impressora principal."));
        _secundaria.TrabalhoDesistido += (nome, copias) => Dispatcher.BeginInvoke(() =>
            Registrar($"Não saiu: {nome} ({copias} cópia(s)). Confira a impressora secundária."));

        ListaImpressoes.ItemsSource = _ultimas;
        TxtCodigo.Text = _cfg.Codigo[..3] + " " + _cfg.Codigo[3..];
        MostrarEnderecos();
        CarregarImpressoras();

        (_cfg.ModoSecundaria == "alternar" ? RbAlternar : RbReserva).IsChecked = true;
        ChkIniciar.IsChecked = IniciaComWindows();
        MostrarContador();
        _carregando = false;
        AtualizarModo();
        AtualizarBotoesCorte();

        if (_cfg.ConfigPrincipal.Impressora is null && string.IsNullOrEmpty(TxtStatusPrincipal.Text))
            TxtStatusPrincipal.Text = "Escolha a impressora que vai imprimir as fotos do iPad.";

        try
        {
            _servidor = new ServidorAssistente(_cfg.Porta)
            {
                AoImprimir = Imprimir,
                AoStatus = Status
            };
            _servidor.Contato += ip => Dispatcher.BeginInvoke(() =>
            {
                _ultimoContato = DateTime.Now;
                _ipDoIpad = ip;
                MostrarContato();
            });
            _servidor.Iniciar();
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            // Porta ocupada: o diagnóstico aparece na janela.
            Cabine.Core.Infra.Log.Erro($"A porta {_cfg.Porta} já está em uso.", ex);
            TxtIpad.Text = $"A porta {_cfg.Porta} deste computador já está em uso por outro programa. Feche o outro programa e abra o assistente de novo.";
            LuzIpad.Fill = Brushes.OrangeRed;
        }

        _relogio.Tick += (_, _) =>
        {
            MostrarContato();
            MostrarEnderecos(); // acompanha Wi-Fi que entra/sai enquanto o assistente fica aberto
        };
        _relogio.Start();
    }

    // ---- pedidos do iPad ----------------------------------------------

    private RespostaImpressao Imprimir(string codigo, string formatoNome, int copias, string nome, string sessao, byte[] foto, string ip)
    {
        if (!ServidorAssistente.CodigoConfere(codigo, _cfg.Codigo))
        {
            Cabine.Core.Infra.Log.Aviso($"Pedido de impressão com o código errado (iPad {ip}).");
            return new RespostaImpressao(403, false, "Código errado. Confira o código na tela do assistente.");
        }

        // Foto repetida (queda de conexão no meio do envio): confirma sem imprimir de novo.
        if (!string.IsNullOrWhiteSpace(sessao))
        {
            lock (_trava)
            {
                foreach (var expirada in _sessoes.Where(k => DateTime.Now - k.Value > TimeSpan.FromMinutes(10)).Select(k => k.Key).ToList())
                    _sessoes.Remove(expirada);
                if (_sessoes.ContainsKey(sessao))
                {
                    Cabine.Core.Infra.Log.Info($"Pedido repetido da sessão {sessao} (iPad {ip}): já estava na fila.");
                    return new RespostaImpressao(200, true, "Esta foto já estava na fila da impressora.");
                }
                _sessoes[sessao] = DateTime.Now;
            }
        }

        var formato = FolhaImpressao.Formato(formatoNome);
        if (formato is null) return new RespostaImpressao(400, false, "Formato da foto desconhecido.");
        copias = Math.Clamp(copias <= 0 ? 1 : copias, 1, 10);

        (var servico, var impressora, var qual) = Escolher();
        if (servico is null || impressora is null)
            return new RespostaImpressao(409, false, "Escolha a impressora no assistente de impressão (no computador).");

        byte[] folha;
        try { folha = FolhaImpressao.Montar(foto, formato.Value); }
        catch (Exception ex)
        {
            Cabine.Core.Infra.Log.Aviso("Foto do iPad ilegível.", ex);
            return new RespostaImpressao(422, false, "Não deu para ler a foto. Tente de novo.");
        }

        var quem = $"iPad {DateTime.Now:HH:mm:ss}" + (string.IsNullOrWhiteSpace(nome) ? "" : " " + nome.Trim());
        servico.Enfileirar(new Cabine.App.Impressao.TrabalhoImpressao(folha, formato.Value, copias, quem));
        Cabine.Core.Infra.Log.Info($"Foto do iPad {ip} na fila da impressora {qual} ({impressora}): {formato}, {copias} cópia(s).");

        Dispatcher.BeginInvoke(() =>
        {
            _cfg.Contar(copias);
            _cfg.Salvar();
            MostrarContador();
            Registrar($"{DateTime.Now:HH:mm}  {NomeFormato(formato.Value)} · {copias} cópia(s) · {qual}");
        });
        return new RespostaImpressao(200, true, "Foto enviada para a impressora.", impressora);
    }

    /// <summary>Fila que deve receber esta foto: a principal, ou a secundária, conforme o modo.</summary>
    private (Cabine.App.Impressao.ServicoImpressao? servico, string? impressora, string qual) Escolher()
    {
        lock (_trava)   // o contador de vezes muda em threads diferentes
        {
            var principal = _cfg.ConfigPrincipal.Impressora;
            var secundaria = _cfg.ConfigSecundaria.Impressora;
            if (principal is null && secundaria is null) return (null, null, "");
            if (secundaria is null) return (_principal, principal, "principal");
            if (principal is null) return (_secundaria, secundaria, "secundária");

            if (_cfg.ModoSecundaria == "alternar")
            {
                _vez++;
                var paraSecundaria = _vez % 2 == 0;
                // Revezamento justo: a que está parada (sem papel, offline) sai de fora até destravar.
                if (paraSecundaria && Parada(_secundaria) && !Parada(_principal)) paraSecundaria = false;
                if (!paraSecundaria && Parada(_principal) && !Parada(_secundaria)) paraSecundaria = true;
                return paraSecundaria ? (_secundaria, secundaria, "secundária") : (_principal, principal, "principal");
            }

            // Reserva: secundária entra se a principal estiver parada.
            return Parada(_principal) && !Parada(_secundaria)
                ? (_secundaria, secundaria, "secundária")
                : (_principal, principal, "principal");
        }
    }

    private static bool Parada(Cabine.App.Impressao.ServicoImpressao servico)
    {
        var st = servico.UltimoStatus;
        return st.SemPapel || (!st.Ok && !st.Mensagem.StartsWith("Verificando", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>JSON do /status: o iPad usa para avisar "sem papel" antes de mandar a foto.</summary>
    private object Status(string? codigo)
    {
        return new
        {
            ok = true,
            codigo = codigo is null ? (bool?)null : ServidorAssistente.CodigoConfere(codigo, _cfg.Codigo),
            programa = "IxtaLia Assistente de Impressão",
            versao = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            impressora = _cfg.ConfigPrincipal.Impressora,   // mantém o nome que o iPad já conhecia
            impressoraSecundaria = _cfg.ConfigSecundaria.Impressora,
            impressoras = _cfg.ConfigPrincipal.Impressora is not null || _cfg.ConfigSecundaria.Impressora is not null,
            impressasHoje = _cfg.ImpressasHoje,
            filas = new object?[]
            {
                EstadoFila("principal", _cfg.ConfigPrincipal.Impressora, _principal),
                EstadoFila("secundaria", _cfg.ConfigSecundaria.Impressora, _secundaria)
            }.Where(e => e is not null).ToArray()
        };
    }

    private static object? EstadoFila(string qual, string? nome, Cabine.App.Impressao.ServicoImpressao servico)
    {
        if (nome is null) return null;
        var st = servico.UltimoStatus;
        return new { qual, nome, ok = st.Ok, semPapel = st.SemPapel, mensagem = st.Mensagem };
    }

    // ---- impressoras e configurações ------------------------------------

    private void CarregarImpressoras()
    {
        var lista = Cabine.App.Impressao.ServicoImpressao.ListarImpressoras();
        var opcoes = new List<string> { Nenhuma };
        opcoes.AddRange(lista);
        foreach (var salva in new[] { _cfg.ConfigPrincipal.Impressora, _cfg.ConfigSecundaria.Impressora })
            if (salva is not null && !opcoes.Contains(salva)) opcoes.Add(salva);   // guardada mas ausente: continua visível

        var antes = _carregando;
        _carregando = true;
        CmbPrincipal.ItemsSource = opcoes;
        CmbSecundaria.ItemsSource = opcoes;
        CmbPrincipal.SelectedItem = _cfg.ConfigPrincipal.Impressora ?? Nenhuma;
        CmbSecundaria.SelectedItem = _cfg.ConfigSecundaria.Impressora ?? Nenhuma;
        _carregando = antes;

        if (lista.Count == 0)
            TxtStatusPrincipal.Text = "Nenhuma impressora instalada neste computador. Instale o driver da impressora e toque em Atualizar a lista.";
    }

    private void Impressora_Mudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_carregando) return;
        var novaPrincipal = CmbPrincipal.SelectedItem as string;
        var novaSecundaria = CmbSecundaria.SelectedItem as string;

        _cfg.ConfigPrincipal.Impressora = novaPrincipal == Nenhuma ? null : novaPrincipal;
        _cfg.ConfigSecundaria.Impressora = novaSecundaria == Nenhuma || novaSecundaria == novaPrincipal ? null : novaSecundaria;
        if (novaSecundaria != Nenhuma && novaSecundaria == novaPrincipal)
        {
            _carregando = true;
            CmbSecundaria.SelectedItem = Nenhuma;   // a mesma fila duas vezes não faz sentido
            _carregando = false;
        }
        _cfg.Salvar();

        TxtStatusPrincipal.Text = _cfg.ConfigPrincipal.Impressora is null ? "Escolha a impressora que vai imprimir as fotos do iPad." : "Verificando a impressora…";
        TxtStatusSecundaria.Text = _cfg.ConfigSecundaria.Impressora is null ? "" : "Verificando a impressora…";
        AtualizarModo();
        AtualizarBotoesCorte();
    }

    private void AtualizarModo() =>
        PainelModo.Visibility = _cfg.ConfigSecundaria.Impressora is null ? Visibility.Collapsed : Visibility.Visible;

    private void Modo_Mudou(object sender, RoutedEventArgs e)
    {
        if (_carregando) return;
        _cfg.ModoSecundaria = RbAlternar.IsChecked == true ? "alternar" : "reserva";
        _cfg.Salvar();
    }

    // ---- status --------------------------------------------------------

    private void MostrarStatus(TextBlock alvo, Cabine.App.Impressao.StatusImpressora st, string? impressora)
    {
        if (impressora is null) { alvo.Text = ""; return; }   // sem impressora escolhida, nem aparece
        var texto = st.SemPapel ? "Sem papel. " + st.Mensagem : st.Mensagem;
        if (st.TrabalhosNaFila > 0) texto += $" · {st.TrabalhosNaFila} na fila";
        alvo.Text = texto;
        alvo.Foreground = st.Ok && !st.SemPapel
            ? (Brush)FindResource("TurquesaClaro")
            : Brushes.Orange;
        AtualizarBotoesCorte();
    }

    // ---- corte da tirinha ---------------------------------------------

    private void AtualizarBotoesCorte()
    {
        BtnCortePrincipal.Visibility = PrecisaConfirmarCorte(_cfg.ConfigPrincipal) ? Visibility.Visible : Visibility.Collapsed;
        BtnCorteSecundaria.Visibility = PrecisaConfirmarCorte(_cfg.ConfigSecundaria) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Só pergunta se a impressora escolhida ainda não tem o corte da tirinha garantido.</summary>
    private static bool PrecisaConfirmarCorte(Cabine.Core.Config.ConfigCabine config) =>
        config.Impressora is not null && Cabine.App.Impressao.ServicoImpressao.CorteTirinhaGarantidoAgora(config) is false;

    private void CortePrincipal_Click(object sender, RoutedEventArgs e) => ConfirmarCorte(_principal, _cfg.ConfigPrincipal);
    private void CorteSecundaria_Click(object sender, RoutedEventArgs e) => ConfirmarCorte(_secundaria, _cfg.ConfigSecundaria);

    private void ConfirmarCorte(Cabine.App.Impressao.ServicoImpressao servico, Cabine.Core.Config.ConfigCabine config)
    {
        var cortaSozinha = MessageBox.Show(
            "A tirinha sai em duas tiras: a impressora precisa cortar a folha 10x15 ao meio (corte de 2 polegadas).\n\n" +
            "Confirme só se você já viu esta impressora cortar a tirinha. Sem o corte, as tirinhas ficam esperando e não saem inteiras.\n\n" +
            "Esta impressora corta a tirinha ao meio?",
            "IxtaLia · Corte da tirinha", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (cortaSozinha != MessageBoxResult.Yes || config.Impressora is null) return;

        try
        {
            using var servidor = new LocalPrintServer();
            using var fila = servidor.GetPrintQueues(
                    [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections])
                .FirstOrDefault(f => string.Equals(f.FullName, config.Impressora, StringComparison.OrdinalIgnoreCase));
            if (fila is null) { MessageBox.Show("A impressora não está ligada ou foi removida do Windows.", "IxtaLia"); return; }
            servico.ConfirmarCorteTirinha(config, fila, true);
            _cfg.Salvar();
            AtualizarBotoesCorte();
        }
        catch (Exception ex)
        {
            Cabine.Core.Infra.Log.Aviso("Não foi possível confirmar o corte da tirinha.", ex);
            MessageBox.Show("Não foi possível falar com a impressora agora. Tente de novo.", "IxtaLia");
        }
    }

    private void Atualizar_Click(object sender, RoutedEventArgs e) => CarregarImpressoras();

    private void Zerar_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Zerar o contador de impressões (hoje e total)?", "IxtaLia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _cfg.ImpressasHoje = 0;
        _cfg.TotalImpressas = 0;
        _cfg.Salvar();
        MostrarContador();
    }

    private void MostrarContador()
    {
        var hoje = _cfg.DiaContagem == DateTime.Now.ToString("yyyy-MM-dd") ? _cfg.ImpressasHoje : 0;
        TxtHoje.Text = hoje.ToString("N0");
        TxtTotal.Text = _cfg.TotalImpressas.ToString("N0");
    }

    // ---- log e diagnóstico --------------------------------------------

    private void Registrar(string linha)
    {
        _ultimas.Insert(0, linha);
        while (_ultimas.Count > 12) _ultimas.RemoveAt(_ultimas.Count - 1);
        TxtNenhuma.Visibility = _ultimas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MostrarContato()
    {
        if (_servidor is null) return;
        var passado = DateTime.Now - _ultimoContato;
        if (_ultimoContato == DateTime.MinValue)
        {
            TxtIpad.Text = "Esperando o iPad… (no app: Testar conexão)";
            LuzIpad.Fill = (Brush)FindResource("Borda");
        }
        else if (passado < TimeSpan.FromMinutes(2))
        {
            TxtIpad.Text = $"iPad conectado ({_ipDoIpad}) · falou com o assistente há {Math.Max(1, (int)passado.TotalSeconds)} s";
            LuzIpad.Fill = (Brush)FindResource("Turquesa");
        }
        else
        {
            TxtIpad.Text = $"Último contato do iPad ({_ipDoIpad}) às {_ultimoContato:HH:mm}";
            LuzIpad.Fill = Brushes.Goldenrod;
        }
    }

    private void MostrarEnderecos()
    {
        // Wi-Fi/Ethernet primeiro: adaptadores virtuais e endereços 169.254.x.x só atrapalham.
        var enderecos = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                        && !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString())
            .Distinct()
            .ToList();

        TxtEndereco.Text = enderecos.Count > 0 ? enderecos[0] : "sem rede";
        TxtOutrosEnderecos.Text = enderecos.Count > 1
            ? "Se não conectar, tente: " + string.Join(", ", enderecos.Skip(1))
            : "";
        TxtOutrosEnderecos.Visibility = enderecos.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (enderecos.Count == 0)
            TxtIpad.Text = "Este computador não está em nenhuma rede. Ligue o Wi-Fi (o mesmo do iPad).";
    }

    private static string NomeFormato(Cabine.Core.Layout.FormatoArte f) => f switch
    {
        Cabine.Core.Layout.FormatoArte.Polaroid => "Polaroid",
        Cabine.Core.Layout.FormatoArte.Strip => "Tirinha",
        Cabine.Core.Layout.FormatoArte.Impresso => "10x15",
        _ => "10x15 deitada"
    };

    private static bool IniciaComWindows()
    {
        using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveIniciar);
        return chave?.GetValue("IxtaLiaAssistente") is not null;
    }

    private void Iniciar_Mudou(object sender, RoutedEventArgs e)
    {
        if (_carregando) return;
        try
        {
            using var chave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveIniciar);
            if (ChkIniciar.IsChecked == true)
                chave.SetValue("IxtaLiaAssistente", "\"" + Environment.ProcessPath + "\"");
            else
                chave.DeleteValue("IxtaLiaAssistente", throwOnMissingValue: false);
        }
        catch (Exception ex) { Cabine.Core.Infra.Log.Aviso("Não foi possível mudar o início com o Windows.", ex); }
    }

    // ---- janela ---------------------------------------------------------

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var pendentes = _principal.UltimoStatus.TrabalhosNaFila + _secundaria.UltimoStatus.TrabalhosNaFila;
        if (pendentes > 0 && MessageBox.Show(
                $"Ainda há {pendentes} foto(s) na fila de impressão. Fechar o assistente mesmo assim?\n\n" +
                "As que não saíram voltam a ser tentadas quando o assistente abrir de novo.",
                "IxtaLia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _relogio.Stop();
        _servidor?.Dispose();
        _principal.Dispose();
        _secundaria.Dispose();
        _cfg.Salvar();
        base.OnClosed(e);
    }
}
