/*
 * Runs a minimal HTTP/1.1 server directly on a TcpListener and serves one request per connection.
 * Iniciar starts listening and launches a background accept loop, which hands each client to its
 * own thread-pool task. That task reads the header, parses the request line, headers and query
 * string, and routes the request: OPTIONS preflight, a root HTML page, /status through AoStatus,
 * or a JPEG upload to /imprimir through AoImprimir. Every reply carries CORS headers and closes
 * the connection. Dispose cancels the shared token that stops the accept loop and any pending
 * reads.
 */
using System.Text;
using System.Text.Json;
using Cabine.Core.Infra;

namespace Cabine.Assistente;

/// <summary>
/// Servidor HTTP minúsculo do Assistente: recebe a foto e
/// decide o caminho de impressão. Sem dependência de pacote externo — fala
/// HTTP/1.1 direto no socket, porque o protocolo é mínimo (2 rotas, CORS para
/// o Web neste aparelho, foto em uma passada).
/// </summary>
public sealed class ServidorAssistente : IDisposable
{
    /// <summary>
    /// Checked before each read, so one read can push the total past this limit, up to the 64 KB
    /// buffer, before the 431 is sent.
    /// </summary>
    private const int MaxCabecalho = 32 * 1024;
    /// <summary>
    /// A larger Content-Length is rejected with 413 before the photo array is allocated.
    /// </summary>
    private const int MaxFoto = 40 * 1024 * 1024; // de sobra para um JPEG de alta qualidade.

    private readonly System.Net.Sockets.TcpListener _ouvinte;
    /// <summary>
    /// Shared by the accept loop and, through linked tokens, by every connection; Dispose cancels
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _parar = new();

    /// <summary>Quem imprime: recebe o código do QR, o nome e os bytes da imagem (JPEG já no formato final). (status, ok, mensagem, impressora).</summary>
    public Func<string, string, int, string?, string?, byte[], string, RespostaImpressao>? AoImprimir { get; set; }

    /// <summary>Serviços do aparelho ({ lá, print, spooler, … }) para o Web manter uma só rota de consulta.</summary>
    public Func<string?, object>? AoStatus { get; set; }

    /// <summary>Avisada quando o iPad alcança o PC — o Web confere se o aparelho era este mesmo.</summary>
    public event Action<string>? Contato;

    public int Porta { get; }

    /// <summary>
    /// Only builds the listener; nothing is accepted until Iniciar is called.
    /// </summary>
    public ServidorAssistente(int porta)
    {
        Porta = porta;
        // O teste do "Testar assistente" valida o caminho real de impressão
        // sem chegar a outro aparelho: liga só em loopback. Em uso normal a
        // ponte Web→Assistente precisa falar com o iPad pela rede.
        bool soDesteAparelho = Environment.GetEnvironmentVariable("IXTALIA_ASSISTENTE_LOCAL") == "1";
        // Only the exact value "1" restricts the listener to loopback; if the variable is unset or
        // has any other value, it binds all interfaces.
        _ouvinte = new System.Net.Sockets.TcpListener(soDesteAparelho ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any, porta);
    }

    public void Iniciar()
    {
        _ouvinte.Start();
        // Fire-and-forget: failures inside the loop are logged there and never reach the caller.
        _ = AceitarAsync();
        Log.Info($"Assistente ouvindo a rede na porta {Porta}.");
    }

    /// <summary>
    /// Each client goes to the thread pool so a slow upload does not block accepting. After any
    /// failure other than cancellation, the loop waits 500 ms so it does not spin tightly.
    /// </summary>
    private async Task AceitarAsync()
    {
        while (!_parar.IsCancellationRequested)
        {
            try
            {
                System.Net.Sockets.TcpClient cliente = await _ouvinte.AcceptTcpClientAsync(_parar.Token);
                _ = Task.Run(() => AtenderAsync(cliente));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Log.Aviso("Falha ao aceitar uma conexão do iPad.", ex);
                await Task.Delay(500);
            }
        }
    }

    /// <summary>
    /// Handles exactly one request; the using block disposes the client on every return path.
    /// </summary>
    private async Task AtenderAsync(System.Net.Sockets.TcpClient cliente)
    {
        using (cliente)
        {
            // MapToIPv4 reports an IPv4-mapped address in dotted form; the value is "?" when the
            // endpoint is not an IP endpoint.
            string ip = (cliente.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.MapToIPv4().ToString() ?? "?";
            try
            {
                // These timeouts cover synchronous socket operations. The async reads below are
                // bounded by the linked 60-second token, which also fires on Dispose.
                cliente.ReceiveTimeout = 30_000;
                cliente.SendTimeout = 30_000;
                System.Net.Sockets.NetworkStream rede = cliente.GetStream();
                using var tempo = CancellationTokenSource.CreateLinkedTokenSource(_parar.Token);
                tempo.CancelAfter(TimeSpan.FromSeconds(60));

                // Lê até o fim do cabeçalho.
                byte[] bufer = new byte[64 * 1024];
                // lido is the number of bytes in the buffer so far. fimCabecalho is the offset of
                // the CRLFCRLF, which equals the header length without the blank line.
                int lido = 0, fimCabecalho = -1;
                while (fimCabecalho < 0)
                {
                    if (lido >= MaxCabecalho) { await ResponderAsync(rede, 431, new { ok = false, mensagem = "Cabeçalho grande demais." }); return; }
                    int n = await rede.ReadAsync(bufer.AsMemory(lido, bufer.Length - lido), tempo.Token);
                    // The client closed the connection before the header ended, so the request is
                    // dropped without a reply.
                    if (n == 0) return;
                    lido += n;
                    fimCabecalho = IndiceDe(bufer, lido, "\r\n\r\n"u8);
                }

                // For example, "POST /imprimir?copias=2 HTTP/1.1" splits into method, target and
                // version.
                string[] linhas = Encoding.ASCII.GetString(bufer, 0, fimCabecalho).Split("\r\n");
                string[] partes = linhas[0].Split(' ');
                if (partes.Length < 2) { await ResponderAsync(rede, 400, new { ok = false, mensagem = "Pedido inválido." }); return; }
                string metodo = partes[0].ToUpperInvariant();
                string alvo = partes[1];

                var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string linha in linhas.Skip(1))
                {
                    int doisPontos = linha.IndexOf(':');
                    // Lines without a name before the colon are skipped. Names match
                    // case-insensitively, and a repeated header keeps its last value.
                    if (doisPontos > 0) campos[linha[..doisPontos].Trim()] = linha[(doisPontos + 1)..].Trim();
                }

                // "/status/?x=1" becomes "/status", and "/" becomes "", which the GET branch
                // treats as the root.
                string caminho = alvo.Split('?')[0].TrimEnd('/');
                var consulta = LerConsulta(alvo);

                // The CORS preflight gets 204 with the CORS headers and an empty body, whatever
                // the path.
                if (metodo == "OPTIONS") { await ResponderAsync(rede, 204, null); return; }

                if (metodo == "GET")
                {
                    if (caminho == "" || caminho == "/status")
                    {
                        // Raised for both the root page and /status, before the reply is written.
                        Contato?.Invoke(ip);
                        if (caminho == "")
                        {
                            await ResponderTextoAsync(rede, 200, "text/html; charset=utf-8",
                                "<!doctype html><meta charset=utf-8><title>IxtaLia</title>" +
                                "<body style='font:20px sans-serif;padding:40px'>" +
                                "<h1>IxtaLia · Assistente de impressão</h1>" +
                                "<p>O assistente está ligado e este aparelho alcança o computador pela rede.</p></body>");
                            return;
                        }
                        // If the X-Codigo header is absent, cStatus stays null and is passed to
                        // AoStatus as null.
                        campos.TryGetValue("X-Codigo", out string? cStatus);
                        // Relatório dos serviços para o Web mostrar por onde a foto está seguindo.
                        await ResponderAsync(rede, 200, AoStatus?.Invoke(cStatus) ?? new { ok = true });
                        return;
                    }
                }

                // A GET to any other path, and any other method, falls through to the 404 below.
                if (metodo == "POST" && caminho == "/imprimir")
                {
                    // The body must declare a positive integer Content-Length; a body without it
                    // gets 411.
                    if (!campos.TryGetValue("Content-Length", out string? comp) || !int.TryParse(comp, out int tamanho) || tamanho <= 0)
                    { await ResponderAsync(rede, 411, new { ok = false, mensagem = "Foto sem tamanho." }); return; }
                    if (tamanho > MaxFoto) { await ResponderAsync(rede, 413, new { ok = false, mensagem = "Foto grande demais." }); return; }

                    // O que já veio junto do cabeçalho + o restante da foto.
                    byte[] foto = new byte[tamanho];
                    // The body starts 4 bytes after the header end. For example, with
                    // fimCabecalho=200 and lido=1204, fim=204 and ja=1000 bytes are already
                    // buffered. Math.Min drops anything past the declared length.
                    int fim = fimCabecalho + 4;
                    int ja = Math.Min(lido - fim, tamanho);
                    Buffer.BlockCopy(bufer, fim, foto, 0, ja);
                    int recebido = ja;
                    while (recebido < tamanho)
                    {
                        int n = await rede.ReadAsync(foto.AsMemory(recebido, tamanho - recebido), tempo.Token);
                        // The connection closed mid-upload: nothing is handed to AoImprimir and no
                        // reply is sent.
                        if (n == 0) return;
                        recebido += n;
                    }

                    // Raised only once the whole body has arrived.
                    Contato?.Invoke(ip);

                    // Confirma que é JPEG (FF D8) antes de tentar entregar.
                    if (foto.Length < 3 || foto[0] != 0xFF || foto[1] != 0xD8)
                    { await ResponderAsync(rede, 415, new { ok = false, mensagem = "A foto precisa ser JPEG." }); return; }

                    // The code comes from the X-Codigo header and falls back to the "codigo" query
                    // parameter; the session value is taken only from X-Sessao.
                    campos.TryGetValue("X-Codigo", out string? codigo);
                        campos.TryGetValue("X-Sessao", out string? sessaoInterna);
                    codigo ??= consulta.GetValueOrDefault("codigo");
                    // A missing or non-numeric "copias" leaves copias at 0, which is passed on
                    // unchanged.
                    int.TryParse(consulta.GetValueOrDefault("copias"), out int copias);
                    // The callback runs synchronously on this connection's task. If no callback is
                    // set, the reply is 503.
                    RespostaImpressao resposta = AoImprimir?.Invoke(
                        codigo, consulta.GetValueOrDefault("formato"), copias,
                        consulta.GetValueOrDefault("nome"), sessaoInterna, foto, ip)
                        ?? new RespostaImpressao(503, false, "Assistente iniciando. Tente de novo.");
                    // detalhe always carries the message, while mensagem is null on success and
                    // carries the message on failure.
                    await ResponderAsync(rede, resposta.Status, new { ok = resposta.Ok, detalhe = resposta.Mensagem, mensagem = resposta.Ok ? null : resposta.Mensagem, impressora = resposta.Impressora });
                    return;
                }

                // Any unmatched method or path ends here.
                await ResponderAsync(rede, 404, new { ok = false, mensagem = "Endereço desconhecido." });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            { Log.Aviso($"Falha ao atender o iPad {ip}.", ex); }
        }
    }

    /// <summary>Compara o código informado pelo Web com o da sessão em segredo — só para quem olha o PIN na tela da cabine.</summary>
    public static bool CodigoConfere(string? enviado, string certo)
        => enviado != null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(enviado.Trim()), Encoding.UTF8.GetBytes(certo));

    /// <summary>
    /// Reads only what follows the first '?'. Empty pairs are skipped, and a key without '=' gets
    /// "". '+' becomes a space only in values, and a repeated key keeps its last value. For
    /// example, "?nome=Ana+Lu&amp;copias=2" yields nome="Ana Lu" and copias="2".
    /// </summary>
    private static Dictionary<string, string> LerConsulta(string alvo)
    {
        var consulta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int sep = alvo.IndexOf('?');
        if (sep < 0) return consulta;
        foreach (string par in alvo[(sep + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int igual = par.IndexOf('=');
            string chave = Uri.UnescapeDataString(igual < 0 ? par : par[..igual]);
            string valor = igual < 0 ? "" : Uri.UnescapeDataString(par[(igual + 1)..].Replace('+', ' '));
            consulta[chave] = valor;
        }
        return consulta;
    }

    /// <summary>
    /// Returns -1 when the sequence is absent, which keeps the header loop reading.
    /// </summary>
    private static int IndiceDe(byte[] dados, int tamanho, ReadOnlySpan<byte> procura)
        => dados.AsSpan(0, tamanho).IndexOf(procura);

    /// <summary>
    /// A null body gives an empty body that still carries the JSON content type; this is how the
    /// 204 preflight is sent.
    /// </summary>
    private static Task ResponderAsync(System.Net.Sockets.NetworkStream rede, int status, object? corpo)
        => ResponderTextoAsync(rede, status, "application/json; charset=utf-8", corpo == null ? "" : JsonSerializer.Serialize(corpo));

    /// <summary>
    /// The reason phrase is "OK" below 300 and "Erro" otherwise. CORS headers go on every reply,
    /// including errors, so the browser can read failures. Connection: close matches the
    /// one-request-per-connection handling.
    /// </summary>
    private static async Task ResponderTextoAsync(System.Net.Sockets.NetworkStream rede, int status, string tipo, string corpo)
    {
        byte[] dados = Encoding.UTF8.GetBytes(corpo);
        string cabecalho = $"HTTP/1.1 {status} {(status < 300 ? "OK" : "Erro")}\r\n" +
                           $"Content-Type: {tipo}\r\n" +
                           $"Content-Length: {dados.Length}\r\n" +
                           "Access-Control-Allow-Origin: *\r\n" +
                           "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                           "Access-Control-Allow-Headers: content-type, x-codigo, x-sessao\r\n" +
                           "Access-Control-Allow-Private-Network: true\r\n" +
                           "Cache-Control: no-store\r\n" +
                           "Connection: close\r\n\r\n";
        await rede.WriteAsync(Encoding.ASCII.GetBytes(cabecalho));
        // An empty body writes nothing after the header.
        if (dados.Length > 0) await rede.WriteAsync(dados);
        await rede.FlushAsync();
    }

    /// <summary>
    /// Cancelling first lets the accept loop see cancellation and exit; any exception from Stop is
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        _parar.Cancel();
        try { _ouvinte.Stop(); } catch { }
    }
}
