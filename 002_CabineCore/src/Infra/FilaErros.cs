/*
 * Keeps a capped list of masked error entries, loaded from a JSON file when built and rewritten in
 * full after every change. Registrar masks the text, builds a signature, and then either raises
 * the count of a matching entry or appends a new one. EnviarAsync copies the first 20 entries and
 * posts them. Only after a success status does it pass that copy to Enviados, which subtracts what
 * was sent. One lock guards every read and change, so logging threads and the sender can run at
 * the same time.
 */
using System.Text.RegularExpressions;

namespace Cabine.Core.Infra;

/// <summary>
/// Fila durável dos erros do cliente. Erro é anotado aqui na hora e enviado ao
/// servidor em lotes pequenos. A fila tem tamanho fixo para o custo ficar conhecido.
///
/// O conteúdo é sanado antes de guardar: caminho de usuário cortado, segredos mascarados,
/// quantidade de Vezes somada em vez de repetir o mesmo erro uma a uma.
/// </summary>
public sealed class FilaErros
{
    /// <summary>
    /// When an append goes past this cap, the oldest entries at the front of the list are dropped.
    /// </summary>
    public const int Maximo = 200;
    private readonly string _arquivo;
    private readonly object _trava = new();
    private List<ErroGuardado> _erros;

    public FilaErros(string arquivo)
    {
        _arquivo = arquivo;
        // Falls back to an empty list when loading yields null, so the list is never null
        // afterwards.
        _erros = ArquivoJson.Carregar<List<ErroGuardado>>(arquivo, () => new()) ?? new();
    }

    public int Pendentes
    {
        get
        {
            lock (_trava)
            {
                return _erros.Count;
            }
        }
    }

    public void Registrar(string mensagem, Exception? erro, string nivel = "erro",
        DateTime? quando = null)
    {
        try
        {
            var mensagemLimpa = Limpar(mensagem, 500);
            var detalhe = erro == null ? "" : Limpar(erro.ToString(), 6000);
            var local = erro?.StackTrace?.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim() ?? "";
            // Joins the masked message, the exception type and the masked first stack line; with
            // no exception the last two parts are empty, so repeats of the same message merge into
            // one entry.
            var assinatura = $"{mensagemLimpa}|{erro?.GetType().FullName}|{Limpar(local, 300)}";

            lock (_trava)
            {
                var existente = _erros.Find(e => e.Assinatura == assinatura);
                if (existente != null)
                {
                    // A repeat only raises the count and moves Quando to the latest time; level,
                    // origin and detail keep the first occurrence.
                    existente.Vezes++;
                    existente.Quando = (quando ?? DateTime.Now).ToString("o");
                }
                else
                {
                    _erros.Add(new ErroGuardado
                    {
                        Quando = (quando ?? DateTime.Now).ToString("o"),
                        Nivel = nivel,
                        Origem = OrigemDe(mensagemLimpa),
                        Mensagem = mensagemLimpa,
                        Detalhe = detalhe,
                        Assinatura = assinatura,
                    });
                    // Example: with 200 stored, the 201st append removes one entry at index 0, the
                    // oldest one added.
                    if (_erros.Count > Maximo)
                    {
                        _erros.RemoveRange(0, _erros.Count - Maximo);
                    }
                }
                // Runs on merges too, so the file follows every change.
                Gravar();
            }
        }
        catch
        {
            // Falha para registrar erro não pode virar erro no caminho onde o erro aconteceu.
        }
    }

    public List<ErroGuardado> Proximos(int quantos)
    {
        lock (_trava)
        {
            // Returns copies, so the sender keeps the Vezes it actually sent while Registrar goes
            // on raising the stored counts.
            return _erros.Take(quantos).Select(e => new ErroGuardado
            {
                Quando = e.Quando,
                Nivel = e.Nivel,
                Origem = e.Origem,
                Mensagem = e.Mensagem,
                Detalhe = e.Detalhe,
                Assinatura = e.Assinatura,
                Vezes = e.Vezes,
            }).ToList();
        }
    }

    /// <summary>Tira da fila o que o servidor confirmou. Cada recorte subtrai só o que ele levou.</summary>
    public void Enviados(IEnumerable<ErroGuardado> enviados)
    {
        try
        {
            lock (_trava)
            {
                foreach (var lido in enviados)
                {
                    // Matched by signature, because lido is a copy and not the stored object.
                    var atual = _erros.Find(e => e.Assinatura == lido.Assinatura);
                    if (atual == null)
                    {
                        continue;
                    }
                    // Example: 3 were sent, but repeats raised the stored count from 3 to 5; 2
                    // stay for a later batch. An equal or lower stored count removes the entry.
                    if (atual.Vezes > lido.Vezes)
                    {
                        atual.Vezes -= lido.Vezes;
                    }
                    else
                    {
                        _erros.Remove(atual);
                    }
                }
                Gravar();
            }
        }
        catch
        {
            // Perder a fila por uma falha de disco é aceitável.
        }
    }

    public async Task<bool> EnviarAsync(HttpClient http, string servidor, string token,
        DadosDoComputador pc, CancellationToken ct)
    {
        // Takes at most 20 entries, oldest first; an empty queue counts as success.
        var lote = Proximos(20);
        if (lote.Count == 0)
        {
            return true;
        }
        try
        {
            // Assinatura is left out of the payload; it is used only for matching on this side.
            var corpo = new
            {
                versao = pc.Versao,
                nomePc = pc.Nome,
                windows = pc.Windows,
                maquina = pc.Maquina,
                erros = lote.Select(e => new
                {
                    quando = e.Quando,
                    nivel = e.Nivel,
                    origem = e.Origem,
                    mensagem = e.Mensagem,
                    detalhe = e.Detalhe,
                    vezes = e.Vezes,
                }),
            };
            // Trailing slashes are trimmed so a server address ending in / does not give a double
            // slash.
            var url = servidor.TrimEnd('/') + "/erros";
            using var pedido = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(corpo), System.Text.Encoding.UTF8,
                    "application/json"),
            };
            // With a blank token the request goes out with no Authorization header.
            if (!string.IsNullOrWhiteSpace(token))
            {
                pedido.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
            }
            using var resposta = await http.SendAsync(pedido, ct);
            // Nothing is removed on a failure status, so the same entries are sent again on the
            // next call.
            if (!resposta.IsSuccessStatusCode)
            {
                return false;
            }
            // Reached only after a success status; network errors and cancellation fall into the
            // catch and return false.
            Enviados(lote);
            return true;
        }
        catch
        {
            // Sem rede é o caso normal aqui, não uma falha.
            return false;
        }
    }

    /// <summary>
    /// Keeps the drive and Users prefix and hides the next folder name, e.g. C:\Users\abc\app.log
    /// becomes C:\Users\*\app.log.
    /// </summary>
    private static readonly Regex PastaUsuario = new(
        @"(?i)([a-z]:\\users\\)[^\\\s""']+", RegexOptions.Compiled);
    private static readonly Regex Portador = new(
        @"(?i)\bbearer\s+\S+", RegexOptions.Compiled);

    /// <summary>
    /// Keeps the key word and separator and masks the value up to the next whitespace, e.g. senha =
    /// x1 becomes senha = [oculto].
    /// </summary>
    private static readonly Regex Campo = new(
        @"(?i)\b(token|chave|key|api_?key|senha|password)(\s*[=:]\s*)\S+",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches runs of 40 or more token-like characters, but only runs that contain a digit, so
    /// long words without digits are left alone.
    /// </summary>
    private static readonly Regex Comprido = new(
        @"(?=[A-Za-z0-9+/_\-=]*\d)[A-Za-z0-9+/_\-=]{40,}", RegexOptions.Compiled);

    private static readonly Regex Email = new(
        @"[\w.+-]+@[\w-]+\.[\w.]+", RegexOptions.Compiled);

    /// <summary>
    /// Save failures are swallowed, so callers never get an exception from writing the file.
    /// </summary>
    private void Gravar()
    {
        try
        {
            ArquivoJson.Salvar(_arquivo, _erros);
        }
        catch
        {
            // sem disco a fila fica só na memória
        }
    }

    /// <summary>Origem do erro: o texto antes de ':' ou a primeira palavra da mensagem.</summary>
    private static string OrigemDe(string mensagem)
    {
        // Example: "Impressora: sem papel" gives Impressora; a colon at index 0 or past index 40
        // falls through to the first word.
        var doisPontos = mensagem.IndexOf(':');
        if (doisPontos > 0 && doisPontos <= 40)
        {
            return mensagem[..doisPontos].Trim();
        }
        var primeira = mensagem.Split(' ', 2)[0].Trim(',', '.', ';');
        // A first word longer than 30 characters gives an empty origin.
        return primeira.Length <= 30 ? primeira : "";
    }

    public static string Limpar(string texto, int maximo)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return "";
        }
        var limpo = PastaUsuario.Replace(texto, "$1*");
        limpo = Portador.Replace(limpo, "Bearer [oculto]");
        limpo = Campo.Replace(limpo, "$1$2[oculto]");
        limpo = Comprido.Replace(limpo, "[oculto]");
        limpo = Email.Replace(limpo, "[e-mail]");
        // Truncation comes after all masking, so a secret near the limit is masked in full before
        // the text is cut.
        return limpo.Length > maximo ? limpo[..maximo] : limpo;
    }
}

/// <summary>Um erro guardado na fila; repetições somam em <see cref="Vezes"/>.</summary>
public sealed class ErroGuardado
{
    /// <summary>Quando aconteceu pela última vez, em texto ISO ("o").</summary>
    public string Quando { get; set; } = "";
    public string Nivel { get; set; } = "";
    public string Origem { get; set; } = "";
    public string Mensagem { get; set; } = "";
    public string Detalhe { get; set; } = "";
    public string Assinatura { get; set; } = "";
    public int Vezes { get; set; } = 1;
}
