/*
 * Finds and picks the attract-screen videos by their one-letter prefix, and imports a video
 * library from a folder or ZIP. Videos sit either at a library root or in event-type subfolders
 * with fixed names; lookups by event type try the library's type folder, then the bundled
 * folder's, then the library root. ChaveModelo strips the letter prefix to give one key per
 * effect, and display names, the switched-off filter and the bundled-stage lookups all compare by
 * that key. Files ending in " deitado" are landscape renders kept beside the portrait ones:
 * listings hide them and VersaoParaTela swaps them in. Localizar finds the source that Importar
 * then copies.
 */
using System.IO.Compression;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.Core.Config;

/// <summary>
/// Localiza os vídeos da tela de início e confere se a biblioteca importada está completa.
/// Os vídeos ficam numa pasta <c>Animacoes</c> ao lado do programa, com nomes no padrão
/// <c>Prefixo(n).mp4</c> ou <c>Prefixo-n.mp4</c>.
/// </summary>
public static class BibliotecaAnimacoes
{
    /// <summary>
    /// The threshold is Math.Min of this and the list size, so in a library of four videos all four
    /// must survive or the full list comes back.
    /// </summary>
    public const int MinimoAnimacoes = 6;   // abaixo disso, SemDesligadas devolve a lista completa

    /// <summary>
    /// Bundled stage keys, compared ignoring case with ChaveModelo of the bundled files, so the
    /// file needs a one-letter prefix: "E-imprimindo.mp4" gives the key "imprimindo".
    /// </summary>
    public const string InclusaImprimindo = "imprimindo";
    public const string InclusaObrigado = "obrigado";
    public const string InclusaLogoInicio = "logo inicio";

    /// <summary>Extensões aceitas como vídeo.</summary>
    public static readonly string[] Extensoes = [".mp4", ".mov", ".wmv", ".avi", ".m4v"];

    /// <summary>Pasta com as animações que acompanham o programa.</summary>
    public static string PastaInclusa { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "Animacoes");

    /// <summary>
    /// Nomes da pasta de cada tipo de evento aceitos pelo importador. O serviço costuma mandar os
    /// vídeos de vários eventos juntos, um por pasta, então o programa escolhe os da pasta do
    /// evento em execução.
    /// </summary>
    private static readonly Dictionary<TipoExemplo, string[]> NomesPastaTipo = new()
    {
        [TipoExemplo.Casamento] = ["Casamento"],
        [TipoExemplo.Aniversario] = ["Aniversario", "Aniversário"],
        [TipoExemplo.Debutante] = ["Debutante", "15 anos"],
        [TipoExemplo.Corporativo] = ["Corporativo"],
    };

    /// <summary>Pasta com vídeos das letras A e B.</summary>
    internal static bool TemLetrasAeB(string p) => PorLetra(p, "b").Count > 0 && PorLetra(p, "a").Count > 0;

    /// <summary>Os vídeos de uma letra atendem ao padrão <c>letra(n).ext</c> ou <c>letra-n.ext</c>.</summary>
    internal static bool ComecaComLetra(string n, string letra) =>
        System.Text.RegularExpressions.Regex.IsMatch(n, "^" + letra + @"(\s|\(|\d|-|_)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Os vídeos de uma letra (A, B, E…), em ordem natural (a (1), a (2), a (10)…).</summary>
    public static List<string> PorLetra(string pasta, string letra)
    {
        // Blank arguments or a missing folder give an empty list, so callers can pass the null
        // that PastaDoTipo returns when no type folder exists.
        if (string.IsNullOrWhiteSpace(pasta) || string.IsNullOrWhiteSpace(letra) || !Directory.Exists(pasta))
            return [];
        // The trimmed, escaped letter must be followed by whitespace, '(', a digit, '-' or '_': "a
        // (3).mp4" and "a-3.mp4" match letter a, "abertura.mp4" does not.
        var padrao = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(letra.Trim()) + @"(\s|\(|\d|-|_)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Built on Videos, so landscape " deitado" versions never appear; OrdemNatural puts "a
        // (2)" before "a (10)".
        return Videos(pasta).Where(v => padrao.IsMatch(Path.GetFileName(v))).OrderBy(OrdemNatural).ToList();
    }

    /// <summary>
    /// Chave canônica do efeito: tira a letra de etapa do prefixo e normaliza mínimas/maiúsculas.
    /// <c>A foto.mp4</c>, <c>A-Foto.mp4</c> e <c>A(1)Foto.mp4</c> viram
    /// <c>foto</c>; assim o painel não mostra o mesmo efeito como duas opções diferentes.
    /// </summary>
    public static string ChaveModelo(string caminho)
    {
        var nome = Path.GetFileNameWithoutExtension(caminho);
        // Drops a leading letter with an optional number, bare or in parentheses, and an optional
        // '-' or '_': "A(1)Foto" and "A-Foto" both become "Foto"; a name starting with a digit is
        // kept whole.
        var semLetra = System.Text.RegularExpressions.Regex.Replace(
            nome, @"^[a-z]\s*(\(\s*\d+\s*\)|\d+)?\s*[-_]?\s*", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        // When the prefix was the whole name, as in "a(2).mp4", the key falls back to the full
        // name "a(2)".
        return (semLetra.Length > 0 ? semLetra : nome).ToLowerInvariant();
    }

    /// <summary>Nome de exibição em português, preservando acentos quando a pasta não os traz.</summary>
    public static string NomeModelo(string caminho)
    {
        var chave = ChaveModelo(caminho);
        // Without an accented entry the lower-case key gets an upper-case first character:
        // "B-balao.mp4" shows as "Balao".
        return NomesComAcento.TryGetValue(chave, out var comAcento)
            ? comAcento
            : char.ToUpperInvariant(chave[0]) + chave[1..];
    }

    /// <summary>
    /// Tira os modelos desligados, comparando pela chave do efeito (<see cref="ChaveModelo"/>).
    /// Se sobrar menos que o mínimo de vídeos aproveitáveis, usa a lista completa para não ficar sem
    /// a tela animada.
    /// </summary>
    public static List<string> SemDesligadas(List<string> videos, ICollection<string> desligadas)
    {
        if (desligadas == null || desligadas.Count == 0) return videos;
        // Every letter variant of one effect shares the key, so "a foto" and "b foto" are dropped
        // together.
        var escolhidos = videos
            .Where(v => !desligadas.Contains(ChaveModelo(v), StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Trace: ten videos with seven switched off leave three, below Math.Min(6, 10) = 6, so all
        // ten are returned.
        return escolhidos.Count < Math.Min(MinimoAnimacoes, videos.Count) ? videos : escolhidos;
    }

    /// <summary>
    /// Todos os vídeos da pasta, sem as versões para tela deitada.
    /// </summary>
    public static List<string> Videos(string pasta)
    {
        return TodosOsVideos(pasta)
            .Where(v => !EhVersaoDeitada(v))
            .ToList();
    }

    /// <summary>
    /// Unlike Videos, keeps the " deitado" versions, so Importar copies them too; only files
    /// directly in the folder count, matched on extension ignoring case.
    /// </summary>
    private static List<string> TodosOsVideos(string pasta)
    {
        if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return [];
        return Directory.EnumerateFiles(pasta, "*", Acessiveis)
            .Where(a => Extensoes.Contains(Path.GetExtension(a), StringComparer.OrdinalIgnoreCase))
            .OrderBy(OrdemNatural)
            .ToList();
    }

    /// <summary>
    /// Listings that skip a folder whose contents are denied instead of throwing, hidden and
    /// system entries included as in a plain listing.
    /// </summary>
    private static readonly EnumerationOptions Acessiveis = new() { IgnoreInaccessible = true, AttributesToSkip = 0 };

    private const string SufixoDeitado = " deitado"; // sufixo que marca versões horizontais na mesma pasta

    /// <summary>Indica se <paramref name="caminho"/> é a versão pré-renderizada para tela deitada.</summary>
    public static bool EhVersaoDeitada(string caminho) =>
        Path.GetFileNameWithoutExtension(caminho)
            .EndsWith(SufixoDeitado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quando a tela estiver deitada, usa a versão
    /// <c>nome deitado.ext</c> se ela existir. Mantém o original como fallback, evitando quebrar bibliotecas antigas.
    /// </summary>
    public static string VersaoParaTela(string video, bool telaDeitada)
    {
        if (!telaDeitada || EhVersaoDeitada(video)) return video;
        try
        {
            var dir = Path.GetDirectoryName(video) ?? "";
            // Looks for the sibling in the same folder: "a (1).mp4" pairs with "a (1)
            // deitado.mp4"; without it the original plays.
            var versao = Path.Combine(dir,
                Path.GetFileNameWithoutExtension(video) + SufixoDeitado + Path.GetExtension(video));
            return File.Exists(versao) ? versao : video;
        }
        catch (Exception)
        {
            return video; // fallback seguro
        }
    }

    /// <summary>
    /// Sort key: the lower-case name with each run of digits left-padded to six places, so "a (2)"
    /// becomes "a (000002)" and sorts before "a (000010)".
    /// </summary>
    public static string OrdemNatural(string caminho) =>
        System.Text.RegularExpressions.Regex.Replace(
            Path.GetFileNameWithoutExtension(caminho).ToLowerInvariant(), @"\d+",
            m => m.Value.PadLeft(6, '0'));

    /// <summary>
    /// Escolhe sozinho a inicial, a de processamento e a de fim, olhando as letras <c>A</c>
    /// e <c>E</c> da pasta.
    /// </summary>
    public static void Sugerir(ConfigAnimacoes config)
    {
        // Stores file names, not full paths, so the Caminho methods resolve them later; with no A
        // videos Inicial becomes null.
        var animadas = PorLetra(config.Pasta, "a");
        // Prefere "a (5)"; sem ela, o primeiro vídeo da letra A.
        config.Inicial = Nome(animadas.FirstOrDefault(v => Path.GetFileNameWithoutExtension(v)
                .Equals("a (5)", StringComparison.OrdinalIgnoreCase))
            ?? animadas.FirstOrDefault());
        var letraE = PorLetra(config.Pasta, "e");
        config.Processando = Nome(letraE.FirstOrDefault());
        // End takes the second E video, or the first when there is only one, so processing and end
        // may be the same file.
        config.Fim = Nome(letraE.Skip(1).FirstOrDefault() ?? letraE.FirstOrDefault());
        config.LetraAntesDaFoto = "b";
        config.LetraDepoisDaFoto = "";
        config.InicialTrocando = false;
    }

    /// <summary>Caminho completo de um vídeo da biblioteca, ou <c>null</c> se não existir/não houver.</summary>
    public static string Caminho(ConfigAnimacoes config, string arquivo)
    {
        if (string.IsNullOrWhiteSpace(arquivo) || string.IsNullOrWhiteSpace(config.Pasta)) return null;
        var caminho = Path.Combine(config.Pasta, arquivo);
        return File.Exists(caminho) ? caminho : null;
    }

    /// <summary>
    /// Tipos de evento com vídeos da letra B na pasta inclusa, com a quantidade de cada um.
    /// </summary>
    public static List<(TipoExemplo tipo, int contagem)> Inclusas() =>
        NomesPastaTipo.Keys.Select(t => (t, PorLetra(PastaDoTipo(PastaInclusa, t), "b").Count))
            .Where(x => x.Item2 > 0).ToList();

    /// <summary>Caminho do arquivo escolhido; sem arquivo, o vídeo incluso com a chave <paramref name="inclusa"/>.</summary>
    public static string Etapa(ConfigAnimacoes config, string arquivo, TipoExemplo tipo, string inclusa)
    {
        // Only null selects the bundled video by key, searched in the root of PastaInclusa; an
        // empty string reaches Caminho and comes back null.
        if (arquivo == null)
            return Videos(PastaInclusa).FirstOrDefault(
                v => ChaveModelo(v).Equals(inclusa, StringComparison.OrdinalIgnoreCase));
        return Caminho(config, arquivo, tipo);
    }

    public static bool TemEtapaInclusa(string inclusa) =>
        Videos(PastaInclusa).Any(v => ChaveModelo(v).Equals(inclusa, StringComparison.OrdinalIgnoreCase));

    /// <summary>A mídia "logo inicio", ou <c>null</c> se não estiver inclusa ou não existir.</summary>
    public static string LogoInicio(bool telaDeitada)
    {
        var arquivo = Videos(PastaInclusa).FirstOrDefault(
            v => ChaveModelo(v).Equals(InclusaLogoInicio, StringComparison.OrdinalIgnoreCase));
        if (arquivo == null) return null;
        var logo = VersaoParaTela(arquivo, telaDeitada);
        // Em telas deitadas a logo usa apenas a versão horizontal; sem ela, mantém a tela normal.
        return telaDeitada && !EhVersaoDeitada(logo) ? null : logo;
    }

    /// <summary>Pasta do tipo de evento na biblioteca; sem ela, a da pasta inclusa.</summary>
    public static string PastaDoTipoEmUso(string pasta, TipoExemplo tipo) =>
        PastaDoTipo(pasta, tipo) ?? PastaDoTipo(PastaInclusa, tipo);

    /// <summary>Origem no formato do serviço: vídeos só dentro de pastas de evento identificáveis.</summary>
    public static bool SoPastasDeTipo(string origem)
    {
        try
        {
            // A ZIP qualifies only when every video entry outside "__MACOSX" sits directly in an
            // accepted event-type folder.
            if (File.Exists(origem) && Path.GetExtension(origem).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = ZipFile.OpenRead(origem);
                var pastas = zip.Entries.Where(e => !e.FullName.Contains("__MACOSX")
                        && Extensoes.Contains(Path.GetExtension(e.Name), StringComparer.OrdinalIgnoreCase))
                    .Select(e => Path.GetFileName(Path.GetDirectoryName(e.FullName.Replace('/', Path.DirectorySeparatorChar)) ?? ""))
                    .ToList();
                // Trace: "Casamento/a (1).mp4" plus "15 anos/b (2).mp4" gives true; adding a root
                // "a (3).mp4" gives false, as does an archive without videos.
                return pastas.Count > 0 && pastas.All(p => p.Length > 0 && EhPastaDeTipo(p));
            }
            // A folder qualifies when it has no videos of its own and some accepted type subfolder
            // holds videos.
            return Directory.Exists(origem) && TodosOsVideos(origem).Count == 0
                   && Directory.EnumerateDirectories(origem).Any(d => EhPastaDeTipo(d) && TodosOsVideos(d).Count > 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares only the last path segment, trailing slashes trimmed, with every accepted name
    /// ignoring case, so full paths and bare ZIP folder names both work.
    /// </summary>
    public static bool EhPastaDeTipo(string pasta) =>
        NomesPastaTipo.Values.SelectMany(n => n).Contains(
            Path.GetFileName(pasta.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase);

    public static string PastaDoTipo(string pasta, TipoExemplo tipo)
    {
        if (string.IsNullOrWhiteSpace(pasta) || !NomesPastaTipo.TryGetValue(tipo, out var nomes)) return null;
        try
        {
            // Returns the first accepted name that exists as a folder, so "Aniversario" wins over
            // "Aniversário" when both are present.
            return nomes.Select(n => Path.Combine(pasta, n)).FirstOrDefault(Directory.Exists);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static List<string> PorLetra(string pasta, string letra, TipoExemplo tipo)
    {
        // When the library lacks the type folder the bundled one is used ahead of the library's
        // root videos; the root is used only if that yields none of the letter.
        var videos = PorLetra(PastaDoTipoEmUso(pasta, tipo), letra);
        return videos.Count > 0 ? videos : PorLetra(pasta, letra);
    }

    public static string Caminho(ConfigAnimacoes config, string arquivo, TipoExemplo tipo)
    {
        if (string.IsNullOrWhiteSpace(arquivo)) return null;
        var pasta = PastaDoTipoEmUso(config.Pasta, tipo);
        if (pasta != null)
        {
            var caminho = Path.Combine(pasta, arquivo);
            if (File.Exists(caminho)) return caminho;
        }
        return Caminho(config, arquivo);
    }

    public static string Inicial(ConfigAnimacoes config, TipoExemplo tipo)
    {
        var animadas = PorLetra(PastaDoTipoEmUso(config.Pasta, tipo), "a");
        // Matches config.Inicial by file name ignoring case, else the first A video; with no A
        // videos in the type folder the stored name is resolved in the library root and may give
        // null.
        return animadas.Count > 0
            ? animadas.FirstOrDefault(v => Path.GetFileName(v).Equals(config.Inicial, StringComparison.OrdinalIgnoreCase)) ?? animadas[0]
            : Caminho(config, config.Inicial);
    }

    /// <summary>Importa vídeos plano/pasta ou estrutura plural por tipo do pacote de animações.</summary>
    public static int Importar(string origem, string destino)
    {
        // The destination is created even when the source is neither a ZIP nor a folder; then 0 is
        // returned.
        Directory.CreateDirectory(destino);
        int copiados = 0;
        if (File.Exists(origem) && Path.GetExtension(origem).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var pacote = ZipFile.OpenRead(origem);
            foreach (var entrada in pacote.Entries)
            {
                var nome = Path.GetFileName(entrada.FullName);
                // Skips folder entries, which have no file name, "__MACOSX" content, "._" files
                // and non-videos.
                if (nome.Length == 0 || entrada.FullName.Contains("__MACOSX") || nome.StartsWith("._")
                    || !Extensoes.Contains(Path.GetExtension(nome), StringComparer.OrdinalIgnoreCase)) continue;
                var pasta = Path.GetFileName(Path.GetDirectoryName(entrada.FullName.Replace('/', Path.DirectorySeparatorChar)) ?? "");
                // Only the immediate parent folder is kept: "x/Casamento/a (1).mp4" goes to
                // Casamento, while "x/extras/a (1).mp4" lands in the destination root, where equal
                // names overwrite each other.
                var pastaDestino = pasta.Length > 0 && EhPastaDeTipo(pasta) ? Path.Combine(destino, pasta) : destino;
                Directory.CreateDirectory(pastaDestino);
                entrada.ExtractToFile(Path.Combine(pastaDestino, nome), true);
                copiados++;
            }
        }
        else if (Directory.Exists(origem))
        {
            foreach (var v in TodosOsVideos(origem))
            {
                File.Copy(v, Path.Combine(destino, Path.GetFileName(v)), true);
                copiados++;
            }
            // Only type-named subfolders are copied, one level deep under their own name; other
            // subfolders are ignored.
            foreach (var pastaTipo in Directory.EnumerateDirectories(origem).Where(EhPastaDeTipo))
            {
                var pastaDestino = Path.Combine(destino, Path.GetFileName(pastaTipo));
                Directory.CreateDirectory(pastaDestino);
                foreach (var v in TodosOsVideos(pastaTipo))
                {
                    File.Copy(v, Path.Combine(pastaDestino, Path.GetFileName(v)), true);
                    copiados++;
                }
            }
        }
        Log.Info($"Animações importadas de {origem}: {copiados} vídeo(s) em {destino}.");
        return copiados;
    }

    private static string Nome(string caminho) => caminho == null ? null : Path.GetFileName(caminho);

    /// <summary>Nomes com acento, onde a pasta não traz a grafia certa: <c>robo dancarino</c> vira <c>Robô dançarino</c>.</summary>
    private static readonly Dictionary<string, string> NomesComAcento = new(StringComparer.OrdinalIgnoreCase)
    {
        ["super-heroi"] = "Super-herói",
        ["super-heroina"] = "Super-heroína",
        ["roleta campeao"] = "Roleta campeão",
        ["cartola magica"] = "Cartola mágica",
        ["robo dancarino"] = "Robô dançarino",
        ["pinguim trapalhao"] = "Pinguim trapalhão",
        ["ima de coracoes"] = "Ímã de corações",
        ["caixinha de musica"] = "Caixinha de música",
        ["dancarino disco"] = "Dançarino disco",
        ["gatinho dj"] = "Gatinho DJ",
        ["rei do rock"] = "Rei do Rock",
    };

    // --- Localizar as animações automaticamente -----------------------------------------------

    /// <summary>A pasta é uma biblioteca válida: tem vídeos das letras A e B, na raiz ou numa pasta de tipo de evento.</summary>
    public static bool PastaValida(string pasta) =>
        TemLetrasAeB(pasta) || NomesPastaTipo.Keys.Any(tipo => TemLetrasAeB(PastaDoTipo(pasta, tipo)));

    /// <summary>O ZIP traz vídeos das letras A e B?</summary>
    private static bool ZipValido(string zip)
    {
        try
        {
            using var pacote = ZipFile.OpenRead(zip);
            var nomes = pacote.Entries.Select(e => Path.GetFileName(e.FullName))
                .Where(n => Extensoes.Contains(Path.GetExtension(n), StringComparer.OrdinalIgnoreCase)).ToList();
            // Valid when some video name anywhere in the archive matches letter b and another
            // letter a; an unreadable archive is invalid.
            return nomes.Any(n => ComecaComLetra(n, "b")) && nomes.Any(n => ComecaComLetra(n, "a"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Onde está a biblioteca a importar: a pasta local já instalada, ou o ZIP/pasta mais recente numa das pastas de procura.
    /// Retorna o caminho e se ele veio de uma das pastas de procura.
    /// </summary>
    public static (string Caminho, bool VeioDoSeletor)? Localizar(string pastaBiblioteca, IEnumerable<string> pastasProcura)
    {
        try
        {
            // The installed library wins: the newest of the folder itself and its direct
            // subfolders that have A and B videos, type-named folders excluded.
            if (Directory.Exists(pastaBiblioteca))
            {
                // A mais recente entre a própria pasta e as subpastas, fora as de tipo de evento.
                var local = Directory.EnumerateDirectories(pastaBiblioteca, "*", Acessiveis).Prepend(pastaBiblioteca)
                    .Where(p => !EhPastaDeTipo(p) && PastaValida(p))
                    .OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
                if (local != null) return (local, false);
            }
            // Search folders are tried in order and the first hit wins; within one, the newest
            // valid ZIP comes before any folder.
            foreach (var pasta in pastasProcura.Where(Directory.Exists))
            {
                var zip = Directory.EnumerateFiles(pasta, "*.zip").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault(ZipValido);
                if (zip != null) return (zip, true);
                // Candidates are each subfolder and its own subfolders, two levels deep,
                // type-named ones excluded.
                // A denied subfolder lists as empty, so the search goes on past it.
                var subpasta = Directory.EnumerateDirectories(pasta, "*", Acessiveis).SelectMany(d => Directory.EnumerateDirectories(d, "*", Acessiveis).Prepend(d))
                    .Where(p => !EhPastaDeTipo(p) && PastaValida(p)).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
                if (subpasta != null) return (subpasta, true);
            }
        }
        catch (Exception e) { Log.Aviso("Falha ao procurar as animações.", e); }
        return null;
    }
}
