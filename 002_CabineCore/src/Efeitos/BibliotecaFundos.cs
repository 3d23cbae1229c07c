/*
 * Resolves the background entries an event can offer to image files. Prontos reads fundos.json
 * from PastaInclusa, keeps only items whose horizontal image exists, and caches that list per
 * folder path. Entries with the "pb:" prefix are found in PastaInclusa, and any other entry is
 * found in the event folder. DoEvento filters an event's entries through Caminho before it removes
 * repeats and caps the list. VersaoParaFoto then swaps a chosen file to its portrait or landscape
 * pair.
 */
using System.Text.Json;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.Core.Efeitos;

/// <summary>Um fundo pronto da lista, vinda de fundos.json.</summary>
public sealed record FundoPronto(string Id, string Nome, string Categoria);

/// <summary>
/// Onde ficam os fundos prontos e a lista de imagens que o evento pode oferecer.
///
/// A lista de um evento (FundosFoto, ou ImagemFundoFoto quando ela está vazia) guarda strings nessa forma:
/// - "pb:VITRINE" — um fundo pronto, na pasta <see cref="PastaInclusa"/>;
/// - qualquer outra coisa — o caminho de uma foto do próprio evento, na pasta do evento.
/// </summary>
public static class BibliotecaFundos
{
    /// <summary>Pasta com os fundos prontos, ao lado do programa.</summary>
    public static string PastaInclusa { get; set; } = Path.Combine(AppContext.BaseDirectory, "Fundos");

    /// <summary>Limite de fundos de cada evento.</summary>
    public const int MaximoPorEvento = 5;

    /// <summary>
    /// The comparison is ordinal, so "PB:VITRINE" does not count as a ready-made entry and is
    /// looked up as an event photo.
    /// </summary>
    public const string Prefixo = "pb:";

    /// <summary>As categorias dos fundos prontos.</summary>
    public static readonly IReadOnlyList<string> Categorias = ["Casamento", "Debutante", "Aniversário", "Corporativo"];

    /// <summary>Os itens de fundos.json cuja imagem existe na pasta.</summary>
    public static List<FundoPronto> Prontos()
    {
        var pasta = PastaInclusa;
        // The cache is only reused while PastaInclusa holds the same path. Files added to that
        // folder later are not seen until the path changes.
        if (_cache is { } hit && hit.pasta == pasta) return hit.fundos;

        var fundos = new List<FundoPronto>();
        try
        {
            var json = pasta is null ? null : Path.Combine(pasta, "fundos.json");
            if (json is not null && File.Exists(json))
            {
                var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // An item with a blank Id is dropped, and so is an item with no horizontal image.
                // For example, Id "VITRINE" needs "VITRINE_h.jpg" in the folder.
                fundos = (JsonSerializer.Deserialize<List<FundoPronto>>(File.ReadAllText(json), opcoes) ?? [])
                    .Where(f => !string.IsNullOrWhiteSpace(f.Id) && File.Exists(Path.Combine(pasta!, f.Id + "_h.jpg")))
                    .ToList();
            }
        }
        catch (Exception ex) { Log.Aviso("Não foi possível ler a lista de fundos prontos.", ex); }

        // The cache is stored even when reading failed, so an empty list stays cached for this
        // folder and the file is not read again.
        _cache = (pasta, fundos);
        return fundos;
    }

    /// <summary>O caderno em PDF com os fundos, na pasta de imagens — ou null se não veio junto.</summary>
    public static string? Catalogo()
    {
        var pdf = PastaInclusa is null ? null : Path.Combine(PastaInclusa, "Catalogo de fundos.pdf");
        return pdf is not null && File.Exists(pdf) ? pdf : null;
    }

    /// <summary>
    /// The id is given without the prefix. The result is null when the id is not in the filtered
    /// list.
    /// </summary>
    public static FundoPronto? Pronto(string id) => Prontos().FirstOrDefault(f => f.Id == id);

    public static bool EhPronto(string entrada) => entrada.StartsWith(Prefixo, StringComparison.Ordinal);

    /// <summary>
    /// An entry such as "pb:VITRINE" that is not in the list still gets the generic name "Fundo".
    /// </summary>
    public static string Nome(string entrada)
        => EhPronto(entrada) ? Pronto(entrada[Prefixo.Length..])?.Nome ?? "Fundo" : "Fundo próprio";

    /// <summary>
    /// O arquivo a usar para um item da lista, ou null se ele não existir. Os fundos prontos ficam em
    /// <see cref="PastaInclusa"/> (a versão na horizontal); as fotos do evento, na pasta do evento.
    /// </summary>
    public static string? Caminho(string entrada, string pastaEvento)
    {
        if (string.IsNullOrWhiteSpace(entrada)) return null;

        // Only the file name of an event entry is kept, so any folders in the entry are ignored.
        // Ready-made entries always resolve to the _h version.
        var arquivo = EhPronto(entrada)
            ? PastaInclusa is null ? null : Path.Combine(PastaInclusa, entrada[Prefixo.Length..] + "_h.jpg")
            : Path.Combine(pastaEvento, Path.GetFileName(entrada)); // foto do próprio evento

        return arquivo is not null && File.Exists(arquivo) ? arquivo : null;
    }

    /// <summary>
    /// A versão de uma imagem que casa com a orientação da foto: a vertical (_v) para uma foto em pé,
    /// a horizontal (_h) para uma foto deitada. Se o par não existir na pasta, fica o que veio.
    /// </summary>
    public static string VersaoParaFoto(string caminho, int largura, int altura)
    {
        try
        {
            var nome = Path.GetFileNameWithoutExtension(caminho);
            string? novoNome = null;
            // A 1080×1920 photo turns "X_h.jpg" into "X_v.jpg". A square photo counts as
            // landscape.
            if (altura > largura && nome.EndsWith("_h", StringComparison.Ordinal)) novoNome = nome[..^2] + "_v";
            else if (altura <= largura && nome.EndsWith("_v", StringComparison.Ordinal)) novoNome = nome[..^2] + "_h";

            if (novoNome is null) return caminho;
            var candidato = Path.Combine(Path.GetDirectoryName(caminho) ?? "", novoNome + Path.GetExtension(caminho));
            // When the pair is missing, or any step throws, the path that came in is returned.
            return File.Exists(candidato) ? candidato : caminho;
        }
        catch { return caminho; }
    }

    /// <summary>As imagens dos fundos de um evento, no máximo cinco, sem repetição e sem o que sumiu da pasta.</summary>
    public static List<string> DoEvento(ConfigEvento config, string pastaEvento)
    {
        // ImagemFundoFoto is used only when FundosFoto is null or empty.
        var lista = config.FundosFoto is { Count: > 0 } fundos ? fundos
            : !string.IsNullOrWhiteSpace(config.ImagemFundoFoto) ? new List<string> { config.ImagemFundoFoto } : new List<string>();
        // Missing files are removed before Distinct and Take, so they never take one of the five
        // places. Repeats are matched by exact string, and the original order is kept.
        return lista.Where(f => Caminho(f, pastaEvento) is not null).Distinct().Take(MaximoPorEvento).ToList();
    }

    private static (string pasta, List<FundoPronto> fundos)? _cache;
}
