/*
 * Reads and writes the JSON files of the booth. Salvar writes arquivo.tmp first and then puts it
 * in place, keeping the previous file as arquivo.bak, so a crash mid-write never leaves a half
 * file. Carregar falls back to the .bak when the file is missing or unreadable and to padrao()
 * when neither can be read; it never throws on bad JSON.
 */
using System.IO;
using System.Text.Json;

namespace Cabine.Core.Infra;

public static class ArquivoJson
{
    /// <summary>
    /// Property names as written in the classes, enums as numbers and dates as ISO text.
    /// </summary>
    public static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static T Carregar<T>(string arquivo, Func<T> padrao)
    {
        foreach (string caminho in new[] { arquivo, arquivo + ".bak" })
        {
            try
            {
                if (!File.Exists(caminho)) continue;
                T? valor = JsonSerializer.Deserialize<T>(File.ReadAllText(caminho), Opcoes);
                if (valor is not null) return valor;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
            {
                Log.Aviso($"Arquivo ilegível: {caminho}", ex);
            }
        }
        return padrao();
    }

    public static void Salvar<T>(string arquivo, T valor)
    {
        string? pasta = Path.GetDirectoryName(Path.GetFullPath(arquivo));
        if (pasta is not null) Directory.CreateDirectory(pasta);
        string temporario = arquivo + ".tmp";
        File.WriteAllText(temporario, JsonSerializer.Serialize(valor, Opcoes));
        if (File.Exists(arquivo)) File.Replace(temporario, arquivo, arquivo + ".bak");
        else File.Move(temporario, arquivo);
    }
}
