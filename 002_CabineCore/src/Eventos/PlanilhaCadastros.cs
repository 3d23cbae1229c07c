/*
 * Builds guest registration rows, appends them to numbered semicolon-separated files in an event
 * folder, and reads them back for counting and header checks. Cabecalho and Valores build the
 * header and a row from the same configuration checks in the same order, so columns line up.
 * Celula and Linha turn these into CSV text, and Ler parses that text again. Files are numbered:
 * cadastros.csv is 1 and cadastros_N.csv is N. Gravar appends to the last file only while its
 * first row matches the current header, and starts the next file otherwise. Gravar and ApagarTodos
 * share one static lock, so inside this process they never overlap.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace Cabine.Core.Eventos;

/// Planilha de cadastros do evento (`<pasta evento>/cadastros[_N].csv`):
/// uma linha por cadastro, separada por ponto e vírgula; quando o cabeçalho
/// muda, os cadastros passam para o arquivo seguinte.
public static class PlanilhaCadastros
{
    public const string NomeBase = "cadastros";
    public const char Separador = ';';

    /// <summary>
    /// Locks only calls inside this process. Contar and MesmoCabecalho read without it and rely on
    /// the sharing flags in LerCompartilhado.
    /// </summary>
    private static readonly object Trava = new();
    /// <summary>
    /// A new file begins with ComBom's byte order mark. Appended rows are encoded with SemBom, so
    /// the mark appears only once, at the start of the file.
    /// </summary>
    private static readonly UTF8Encoding ComBom = new(true);
    private static readonly UTF8Encoding SemBom = new(false);

    /// Cabeçalho na ordem das colunas, espelhando as perguntas configuradas.
    public static List<string> Cabecalho(ConfigCadastro config)
    {
        // Date, time and session always come first and the consent answer always comes last. Each
        // optional column appears only when its field is on, using the same checks that Valores
        // uses.
        var linha = new List<string> { "Data", "Hora", "Sessão" };
        if (config.Nome.Ligado) linha.Add("Nome");
        if (config.WhatsApp.Ligado) linha.Add("WhatsApp");
        if (config.Email.Ligado) linha.Add("E-mail");
        // Adds one column per question returned by PerguntasValidas, titled with its trimmed text.
        // Valores walks the same list by index.
        linha.AddRange(config.PerguntasValidas().Select(p => p.Texto!.Trim()));
        linha.Add("Aceita receber novidades");
        return linha;
    }
    /// Valores de cada campo da resposta, na ordem do cabeçalho.
    public static List<string> Valores(ConfigCadastro config, RespostaCadastro resposta)
    {
        var linha = new List<string>
        {
            resposta.Quando.ToString("dd/MM/yyyy"),
            resposta.Quando.ToString("HH:mm:ss"),
            resposta.Sessao
        };
        if (config.Nome.Ligado)
            linha.Add(resposta.Nome);
        // An empty or whitespace number becomes an empty cell. Any other number goes through
        // CadastroConvidado.MascaraCelular first.
        if (config.WhatsApp.Ligado)
            linha.Add(string.IsNullOrWhiteSpace(resposta.WhatsApp) ? ""
                : CadastroConvidado.MascaraCelular(resposta.WhatsApp));
        if (config.Email.Ligado)
            linha.Add(resposta.Email);
        // Answers are matched to questions by position. A missing answer becomes an empty cell and
        // answers beyond the question count are dropped, so the row has as many cells as the
        // header.
        for (int i = 0; i < config.PerguntasValidas().Count; i++)
            linha.Add(i < resposta.Respostas.Count ? resposta.Respostas[i] : "");
        linha.Add(resposta.AceitouContato ? "sim" : "não");
        return linha;
    }

    // -- Formato CSV ---------------------------------------------------
    /// Protege o que o Excel leria como fórmula e põe entre aspas o que
    /// tem separador, aspas, vírgula ou quebra de linha.
    public static string Celula(string? valor)
    {
        var texto = valor ?? "";
        // A value starting with =, +, -, @, tab or carriage return gets a leading apostrophe, so
        // =SUM(A1) is written as '=SUM(A1). The apostrophe is not in that set, so formatting the
        // result again leaves it unchanged, which keeps MesmoCabecalho's comparison stable.
        if (texto.Length > 0 && "=+-@\t\r".Contains(texto[0]))
            texto = "'" + texto;
        // Quotes a value only when needed and doubles any inner quotes. For example, a;b becomes
        // "a;b" and say "hi" becomes "say ""hi""".
        return texto.IndexOfAny(new[] { Separador, '"', '\n', '\r', ',' }) < 0
            ? texto
            : "\"" + texto.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Every row ends with CRLF, including the last one, so a row appended later never joins the
    /// previous one.
    /// </summary>
    public static string Linha(IEnumerable<string> valores)
        => string.Join(Separador, valores.Select(Celula)) + "\r\n";

    /// Leitura com aspas, separada por ponto e vírgula.
    public static List<List<string>> Ler(string texto)
    {
        // Parses one character at a time. It tracks whether it is inside quotes (comAspas) and
        // whether the current row has begun (emCampo).
        var linhas = new List<List<string>>();
        var celulas = new List<string>();
        var campo = new StringBuilder();
        var emCampo = false;
        var comAspas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (comAspas)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote and a single quote closes
                    // the quoted part. Separators and line breaks inside quotes are kept as text.
                    if (i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                    else comAspas = false;
                }
                else campo.Append(c);
                continue;
            }
            switch (c)
            {
                // A carriage return outside quotes is dropped, so both CRLF and LF endings close a
                // row at the newline.
                case '\r': continue;
                // A quote opens quoted mode wherever it appears in a cell, not only at the cell's
                // start.
                case '"': comAspas = true; emCampo = true; break;
                case Separador:
                    celulas.Add(campo.ToString()); campo.Clear(); emCampo = true; break;
                case '\n':
                    celulas.Add(campo.ToString()); campo.Clear();
                    linhas.Add(celulas); celulas = []; emCampo = false;
                    break;
                // A byte order mark left in the text is skipped only at the very first position.
                case '\uFEFF' when i == 0:
                    break;
                default:
                    campo.Append(c); emCampo = true; break;
            }
        }
        // Text without a final newline still yields its last row, and text ending in a newline
        // adds no empty row. For example, a;"b""c" followed by CRLF gives one row with cells a and
        // b"c. Empty text gives no rows.
        if (emCampo || campo.Length > 0)
        {
            celulas.Add(campo.ToString());
            linhas.Add(celulas);
        }
        return linhas;
    }

    // -- Arquivos do evento --------------------------------------------
    /// Todos os arquivos do evento, em ordem: `cadastros.csv` é parte 1 e as
    /// seguintes `cadastros_N.csv` (N = 2, 3...).
    public static List<string> Arquivos(string pastaEvento)
    {
        // A missing folder yields an empty list instead of an exception.
        if (!Directory.Exists(pastaEvento)) return [];
        // The wildcard also matches names like cadastrosX.csv, and Numero keeps only the numbered
        // scheme. Sorting by the parsed number puts cadastros_10 after cadastros_9.
        return Directory.EnumerateFiles(pastaEvento, NomeBase + "*.csv")
            .Select(f => (f, n: Numero(Path.GetFileName(f))))
            .Where(x => x.n > 0)
            .OrderBy(x => x.n)
            .Select(x => x.f).ToList();
    }
    private static int Numero(string nome)
    {
        // cadastros.csv is 1 and cadastros_3.csv is 3. cadastros_1.csv, cadastros_0.csv and
        // cadastros_x.csv all give 0 and are left out, because part 1 exists only under the plain
        // name.
        if (nome.Equals(NomeBase + ".csv", StringComparison.OrdinalIgnoreCase)) return 1;
        var prefixo = NomeBase + "_";
        if (nome.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)
            && nome.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(nome[prefixo.Length..^4], out int n) && n >= 2)
            return n;
        return 0;
    }
    /// <summary>
    /// Inverse of Numero: 1 or less maps to cadastros.csv, and 4 maps to cadastros_4.csv.
    /// </summary>
    private static string CaminhoNumero(string pastaEvento, int numero)
        => Path.Combine(pastaEvento, numero <= 1 ? NomeBase + ".csv" : $"{NomeBase}_{numero}.csv");

    /// Total de cadastros (linhas, sem cabeçalho) nos arquivos do evento.
    public static int Contar(string pastaEvento)
    {
        int total = 0;
        foreach (var arquivo in Arquivos(pastaEvento))
        {
            try
            {
                string texto = LerCompartilhado(arquivo);
                // The first row of every file is its header and is not counted. A header plus two
                // rows counts 2, and an empty file counts 0 rather than -1. A file that is locked
                // or denied at the moment is skipped, so the total can come out lower.
                total += Math.Max(0, Ler(texto).Count - 1);
            }
            catch (IOException) { /* bloqueado agora, fica de fora */ }
            catch (UnauthorizedAccessException) { }
        }
        return total;
    }

    /// Lê sem travar o arquivo para quem o tiver aberto ao lado.
    private static string LerCompartilhado(string arquivo)
    {
        // Opens the file read-only and lets others keep reading, writing or deleting it. A byte
        // order mark, if present, is honored when decoding.
        using var fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var leitor = new StreamReader(fluxo, Encoding.UTF8, true);
        return leitor.ReadToEnd();
    }

    // -- Anotar ---------------------------------------------------------
    /// Anota um cadastro no arquivo vigente; se o cabeçalho for outro, passa
    /// para o arquivo seguinte. Devolve o caminho do arquivo gravado.
    public static string Gravar(string pastaEvento, ConfigCadastro config, RespostaCadastro resposta)
    {
        // The header and row text are built before taking the lock, so only file access happens
        // inside it.
        string cabecalho = Linha(Cabecalho(config));
        string linha = Linha(Valores(config, resposta));
        lock (Trava)
        {
            Directory.CreateDirectory(pastaEvento);
            var arquivos = Arquivos(pastaEvento);
            // Continues from the highest-numbered file, or from part 1 when none exists. If that
            // file's header differs or can't be read, the first try uses the next number. For
            // example, with cadastros.csv and cadastros_2.csv present and a changed question list,
            // the row goes to a new cadastros_3.csv.
            int atual = arquivos.Count == 0 ? 1 : Numero(Path.GetFileName(arquivos[^1]));
            string? vigente = arquivos.Count == 0 ? null : arquivos[^1];
            if (vigente != null && !MesmoCabecalho(vigente, cabecalho)) atual++;

            IOException? falha = null;
            // Tries up to five consecutive numbers. Both a header mismatch and an IOException move
            // on to the next number.
            for (int tentativa = 0; tentativa < 5; tentativa++, atual++)
            {
                string destino = CaminhoNumero(pastaEvento, atual);
                try
                {
                    if (File.Exists(destino))
                    {
                        // Skips a file with a different header without recording a failure.
                        if (!MesmoCabecalho(destino, cabecalho)) continue; // cabeçalho diferente
                        using var fluxo = new FileStream(destino, FileMode.Append,
                            FileAccess.Write, FileShare.Read);
                        var corpo = SemBom.GetBytes(linha);
                        fluxo.Write(corpo, 0, corpo.Length);
                    }
                    else
                    {
                        // CreateNew throws if the file appeared in the meantime. That exception
                        // lands in the catch, and the loop tries the next number.
                        using var fluxo = new FileStream(destino, FileMode.CreateNew,
                            FileAccess.Write, FileShare.Read);
                        // A new file gets the byte order mark, the header and the row in a single
                        // write.
                        var registro = ComBom.GetPreamble().Concat(ComBom.GetBytes(cabecalho + linha)).ToArray();
                        fluxo.Write(registro, 0, registro.Length);
                    }
                    return destino;
                }
                catch (IOException ex)
                {
                    falha = ex;
                }
            }
            // After five tries it rethrows the last IOException. If every try was skipped for a
            // mismatched header, it throws a new one instead.
            throw falha ?? new IOException("Não foi possível gravar o cadastro.");
        }
    }
    private static bool MesmoCabecalho(string arquivo, string cabecalho)
    {
        try
        {
            var linhas = Ler(LerCompartilhado(arquivo));
            // Compares by re-serializing the first parsed row with Linha, so quoting and the
            // trailing CRLF match the freshly built header exactly. An empty or unreadable file
            // counts as different.
            return linhas.Count > 0 && Linha(linhas[0]) == cabecalho;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// Apaga todos os arquivos de cadastro do evento; devolve quantos apagou.
    public static int ApagarTodos(string pastaEvento)
    {
        int apagados = 0;
        // Holds the same lock as Gravar, so no row is written while files are being deleted. An
        // exception from File.Delete stops the loop and propagates, and files deleted before it
        // stay deleted.
        lock (Trava)
        {
            foreach (var arquivo in Arquivos(pastaEvento))
            {
                File.Delete(arquivo);
                apagados++;
            }
        }
        return apagados;
    }
}
