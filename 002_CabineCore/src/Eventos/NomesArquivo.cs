/*
 * Builds the file names for session photos and prints, and turns user-given names into paths that
 * stay inside a given folder. Session names come from a timestamp. The event repository relies on
 * CaminhoLivre, Dentro and Sanitizar whenever it writes or resolves a file.
 */
namespace Cabine.Core.Eventos;

/// <summary>
/// Nomes e caminhos dos arquivos de uma sessão.
///
/// Fotos da sessão                  -> Originais/<sessao>_<n>.jpg
/// Impressão                        -> Impressoes/<sessao>.jpg
/// </summary>
public static class NomesArquivo
{
    /// <summary>
    /// Milliseconds keep apart two sessions started in the same second: a moment at 14:03:07.250
    /// ends in _140307_250.
    /// </summary>
    public static string NovaSessao(DateTime momento) => momento.ToString("yyyyMMdd_HHmmss_fff");

    /// <summary>
    /// The photo number is used as given, so session "S" with photo 1 gives "S_1.jpg"; the caller
    /// chooses the folder.
    /// </summary>
    public static string Original(string sessao, int numeroFoto) => $"{sessao}_{numeroFoto}.jpg";

    /// <summary>
    /// Each session gets one print file, named after the session alone.
    /// </summary>
    public static string Impressao(string sessao) => sessao + ".jpg";

    /// <summary>Garante que não sobrescreve: acrescenta -2, -3... ao nome até achar um livre.</summary>
    public static string CaminhoLivre(string caminho)
    {
        // A free path is returned unchanged. Otherwise the loop has no upper bound and tries
        // foto-2.jpg, foto-3.jpg and so on until one does not exist.
        if (!File.Exists(caminho)) return caminho;
        string pasta = Path.GetDirectoryName(caminho) ?? "";
        string nome = Path.GetFileNameWithoutExtension(caminho);
        string ext = Path.GetExtension(caminho);
        for (int i = 2; ; i++)
        {
            string tentativa = Path.Combine(pasta, $"{nome}-{i}{ext}");
            if (!File.Exists(tentativa)) return tentativa;
        }
    }

    /// <summary>
    /// O caminho de <paramref name="nome"/> dentro de <paramref name="pasta"/>, ou null se o nome
    /// pediria para navegar para fora da pasta.
    /// </summary>
    public static string? Dentro(string pasta, string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(pasta)) return null;
        try
        {
            // The root ends in a separator so the prefix test below rejects a sibling such as
            // "Arte2" when the root is "Arte".
            string raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Only the last segment of the name is kept, so "../x.png" and "sub/x.png" both
            // resolve to x.png directly in the folder. A name that is all directory, such as
            // "sub/", yields null.
            if (string.IsNullOrWhiteSpace(Path.GetFileName(nome))) return null;
            string? caminho = Path.GetFullPath(Path.Combine(raiz, Path.GetFileName(nome)));
            // The length test rejects a result equal to the folder itself, as with a name of ".".
            return caminho.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) && caminho.Length > raiz.Length ? caminho : null;
        }
        catch
        {
            // Any path error is reported the same way as an escaping name: null.
            return null;
        }
    }

    /// <summary>Nome seguro para virar o nome da pasta no disco.</summary>
    public static string Sanitizar(string nome, int tamanhoMaximo = 60)
    {
        // Forbidden and control characters become underscores, then surrounding spaces and
        // trailing dots are removed, so "A/B." becomes "A_B".
        char[] invalidos = Path.GetInvalidFileNameChars();
        string limpo = new string(nome.Trim().Select(c => invalidos.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        // Truncating can leave new trailing dots or spaces at the end, so they are trimmed again.
        if (limpo.Length > tamanhoMaximo) limpo = limpo[..tamanhoMaximo].TrimEnd('.', ' ');
        string[] reservados = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
            "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };
        // An empty result or a reserved device name gets a prefix: "" becomes "_" and "con"
        // becomes "_con".
        if (limpo.Length == 0 || reservados.Contains(limpo.ToUpperInvariant())) limpo = "_" + limpo;
        return limpo;
    }
}
