using System.IO;
using System.Text.Json;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.Core.Compartilhar;

/// <summary>
/// Um pedido de "manda no meu e-mail" feito pelo convidado: o endereço digitado mais o que
/// identifica a sessão. O pedido é gravado como arquivo no equipamento (Envios/Emails).
/// </summary>
public sealed class PedidoEmail
{
    /// <summary>Sessão a que o pedido pertence; entra no nome do arquivo.</summary>
    public string Sessao { get; set; } = "";

    /// <summary>Código da sessão.</summary>
    public string Codigo { get; set; } = "";

    /// <summary>E-mail do convidado, já normalizado (CadastroConvidado.NormalizarEmail).</summary>
    public string Email { get; set; } = "";

    public DateTime CriadoEm { get; set; } = DateTime.Now;
}

/// <summary>O que fazer com um pedido depois de uma tentativa de envio.</summary>
public enum AcaoEmail { Enviado, Descartar, PausarFila, TentarDepois }

/// <summary>
/// Fila de entrega por e-mail da contingência sem internet.
/// Cada pedido é um arquivo JSON em &lt;evento&gt;/Envios/Emails: Adicionar grava com ArquivoJson.Salvar
/// e Remover apaga depois de mandar — a pasta sempre mostra só o que falta mandar.
/// O nome do arquivo carrega a sessão e um sequencial para não bater com outro arquivo.
/// </summary>
public static class FilaEmails
{
    /// <summary>Máximo de pedidos por sessão.</summary>
    public const int MaximoPorSessao = 3;

    /// <summary>Pedido com mais dias que isso está vencido.</summary>
    public const int DiasValidade = 7;

    /// <summary>Pasta da fila: a pasta do evento + Envios/Emails.</summary>
    public static string Pasta(string pastaEvento) => Path.Combine(pastaEvento, "Envios", "Emails");

    /// <summary>
    /// Grava o pedido como arquivo novo na fila. False se o e-mail não é válido, se falta sessão ou código,
    /// se a sessão já tem o máximo de pedidos ou já pediu para o mesmo e-mail.
    /// </summary>
    public static bool Adicionar(string pastaEvento, string sessao, string codigo, string email, DateTime? agora = null)
    {
        try
        {
            var limpo = CadastroConvidado.NormalizarEmail(email);
            if (!CadastroConvidado.EmailValido(limpo)
                || string.IsNullOrWhiteSpace(sessao) || string.IsNullOrWhiteSpace(codigo)
                || sessao.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            lock (Trava)
            {
                var pasta = Pasta(pastaEvento);
                var pedidosDaSessao = DaSessao(pasta, sessao);
                if (pedidosDaSessao.Count >= MaximoPorSessao
                    || pedidosDaSessao.Any(arquivo => Ler(arquivo)?.Email == limpo))
                {
                    return false;
                }

                // Sequencial 1..3: teto por sessão, nunca sobrescreve outro pedido.
                for (var seq = 1; seq <= MaximoPorSessao; seq++)
                {
                    var caminho = Path.Combine(pasta, $"{sessao}_e{seq}.json");
                    if (File.Exists(caminho))
                    {
                        continue;
                    }

                    ArquivoJson.Salvar(caminho, new PedidoEmail
                    {
                        Sessao = sessao,
                        Codigo = codigo,
                        Email = limpo,
                        CriadoEm = agora ?? DateTime.Now
                    });
                    return true;
                }

                return false;
            }
        }
        catch (Exception erro)
        {
            Log.Aviso("Não foi possível guardar o pedido de e-mail.", erro);
            return false;
        }
    }

    /// <summary>Pedidos pendentes, em ordem do nome do arquivo.</summary>
    public static List<string> Pendentes(string pastaEvento)
    {
        try
        {
            var pasta = Pasta(pastaEvento);
            return Directory.Exists(pasta)
                ? Directory.GetFiles(pasta, "*.json").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList()
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Quantos pedidos esperam o disparo.</summary>
    public static int Contar(string pastaEvento) => Pendentes(pastaEvento).Count;

    /// <summary>Lê um pedido. Null se o arquivo sumiu, não pôde ser lido ou não tem código e e-mail.</summary>
    public static PedidoEmail? Ler(string arquivo) => Ler(arquivo, out _);

    /// <summary>
    /// Lê um pedido. <paramref name="ocupado"/> = o arquivo existe, não pôde ser lido (travado ou sem
    /// permissão) e foi alterado há no máximo <see cref="DiasValidade"/> dias.
    /// </summary>
    public static PedidoEmail? Ler(string arquivo, out bool ocupado)
    {
        ocupado = false;
        try
        {
            if (!File.Exists(arquivo))
            {
                return null;
            }

            var pedido = JsonSerializer.Deserialize<PedidoEmail>(File.ReadAllText(arquivo), ArquivoJson.Opcoes);
            return pedido is null || string.IsNullOrWhiteSpace(pedido.Codigo) || string.IsNullOrWhiteSpace(pedido.Email)
                ? null
                : pedido;
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            try
            {
                ocupado = File.Exists(arquivo)
                    && DateTime.Now - File.GetLastWriteTime(arquivo) <= TimeSpan.FromDays(DiasValidade);
            }
            catch
            {
                ocupado = false;
            }
            return null;
        }
        catch
        {
            // JSON corrompido ou incompleto.
            return null;
        }
    }

    /// <summary>Tira o pedido da fila, junto com o .bak e o .tmp do salvamento.</summary>
    public static void Remover(string arquivo)
    {
        try
        {
            lock (Trava)
            {
                foreach (var lixo in new[] { arquivo, arquivo + ".bak", arquivo + ".tmp" }.Where(File.Exists))
                {
                    File.Delete(lixo);
                }
            }
        }
        catch (Exception erro)
        {
            Log.Aviso("Não foi possível tirar o pedido de e-mail da fila.", erro);
        }
    }

    /// <summary>Tira todos os pedidos de uma sessão. Devolve quantos foram.</summary>
    public static int RemoverDaSessao(string pastaEvento, string sessao)
    {
        var arquivos = DaSessao(Pasta(pastaEvento), sessao);
        foreach (var arquivo in arquivos)
        {
            Remover(arquivo);
        }

        return arquivos.Count;
    }

    /// <summary>Pedido velho demais para o e-mail ainda ser útil.</summary>
    public static bool Vencido(PedidoEmail pedido, DateTime agora)
        => agora - pedido.CriadoEm > TimeSpan.FromDays(DiasValidade);

    /// <summary>O que fazer com o pedido conforme o status HTTP da resposta do envio.</summary>
    public static AcaoEmail AcaoDaResposta(int status) => status switch
    {
        >= 200 and < 300 => AcaoEmail.Enviado,
        400 or 403 or 404 or 413 or 422 => AcaoEmail.Descartar,
        401 or 429 or 503 => AcaoEmail.PausarFila,
        _ => AcaoEmail.TentarDepois
    };

    /// <summary>Todos os pedidos da sessão na pasta.</summary>
    private static List<string> DaSessao(string pasta, string sessao)
    {
        try
        {
            return Directory.Exists(pasta)
                ? Directory.GetFiles(pasta, sessao + "_e*.json").ToList()
                : [];
        }
        catch
        {
            return [];
        }
    }

    private static readonly object Trava = new();
}
