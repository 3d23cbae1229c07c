/*
 * Appends timestamped lines to one file per day and deletes files not written for a given number
 * of days. Every level goes through Escrever, which serialises appends with one lock and then
 * raises LinhaRegistrada. Erro also raises ErroRegistrado. Each path swallows its own failures.
 */
namespace Cabine.Core.Infra;

/// <summary>
/// Log diário do cabine. Grava o arquivo de hoje e mantém 90 dias.
/// </summary>
public static class Log
{
    private static readonly object Trava = new();
    private static string _pasta = Path.Combine(AppContext.BaseDirectory, "logs");

    public static string Pasta => _pasta;

    public static event Action<string>? LinhaRegistrada;

    /// <summary>
    /// Disparado a cada <see cref="Erro"/> com a mensagem e a exceção; quem guarda em
    /// <see cref="FilaErros"/> liga aqui, e o erro não sai do log local.
    /// </summary>
    public static event Action<string, Exception?>? ErroRegistrado;

    public static void Configurar(string pasta)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            // Assigned only after CreateDirectory succeeds, so a folder that can't be created
            // never becomes the target.
            _pasta = pasta;
        }
        catch
        {
            // fica na pasta padrão ao lado do programa
        }
    }

    public static void Info(string mensagem) => Escrever("INFO", mensagem, null);

    public static void Aviso(string mensagem, Exception? erro = null) =>
        Escrever("AVISO", mensagem, erro);

    public static void Erro(string mensagem, Exception? erro = null)
    {
        Escrever("ERRO", mensagem, erro);
        try
        {
            // Raised after the line is written, so the local file has the error even if the
            // subscriber fails.
            ErroRegistrado?.Invoke(mensagem, erro);
        }
        catch
        {
            // quem assina é o consumidor; falha dele não pode derrubar a impressão
        }
    }

    private static void Escrever(string nivel, string mensagem, Exception? erro)
    {
        try
        {
            var agora = DateTime.Now;
            // The thread id is right-aligned in 3 columns and the level is padded to 5, so columns
            // line up; any exception text follows on new lines.
            var linha = $"{agora:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,3}] {nivel,-5} {mensagem}";
            if (erro != null)
            {
                linha += Environment.NewLine + erro;
            }
            lock (Trava)
            {
                Directory.CreateDirectory(_pasta);
                // Uses the same timestamp as the line, so an entry just after midnight goes to the
                // new day's file.
                var arquivo = Path.Combine(_pasta, $"cabine_{agora:yyyy-MM-dd}.log");
                File.AppendAllText(arquivo, linha + Environment.NewLine);
            }
            LinhaRegistrada?.Invoke(linha);
        }
        catch
        {
            // log nunca pode derrubar a impressão
        }
    }

    public static void LimparAntigos(int dias = 90)
    {
        try
        {
            var limite = DateTime.Now.AddDays(-dias);
            foreach (var arq in Directory.EnumerateFiles(_pasta, "cabine_*.log"))
            {
                // Age comes from the last write time, not the date in the name; with dias 90,
                // files last written more than 90 days ago are deleted.
                if (File.GetLastWriteTime(arq) < limite)
                {
                    File.Delete(arq);
                }
            }
        }
        catch (Exception erro)
        {
            // Falha aqui não pode derrubar quem chamou.
            Aviso("Não foi possível limpar logs antigos.", erro);
        }
    }
}
