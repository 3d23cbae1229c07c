/*
 * Keeps each photo-booth event in its own subfolder of a root folder. Each subfolder holds
 * evento.json for configuration, estado.json for state, and subfolders for art, originals, prints,
 * discards and digital images. Creating, duplicating, swapping art and saving layouts all follow
 * the same order: validate the input, create the folders, copy files in under names that do not
 * collide, then persist the event with Salvar. Loading fills in missing configuration and a stable
 * cloud timestamp through Completar. The event id always comes from the folder name, and
 * NomesArquivo supplies every file name inside the folders.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

public sealed class RepositorioEventos
{
    /// <summary>
    /// These file names are the same in every event folder. Listar also accepts a folder that holds
    /// only the .bak copy of the event file.
    /// </summary>
    public const string ArquivoEvento = "evento.json";
    public const string ArquivoEstado = "estado.json";

    /// <summary>A pasta onde ficam os eventos, um por subpasta.</summary>
    public string PastaRaiz { get; }

    /// <summary>
    /// The root folder is created on construction, so Listar can enumerate it right away.
    /// </summary>
    public RepositorioEventos(string pastaRaiz)
    {
        PastaRaiz = pastaRaiz;
        Directory.CreateDirectory(PastaRaiz);
    }

    /// <summary>
    /// Every path is derived from evento.Id, so the id must be set before these methods are used.
    /// </summary>
    public string Pasta(Evento evento) => Path.Combine(PastaRaiz, evento.Id);
    public string PastaArte(Evento evento) => Path.Combine(Pasta(evento), "Arte");
    public string PastaOriginais(Evento evento) => Path.Combine(Pasta(evento), "Originais");
    public string PastaImpressoes(Evento evento) => Path.Combine(Pasta(evento), "Impressoes");
    public string PastaDescartadas(Evento evento) => Path.Combine(Pasta(evento), "Descartadas");
    /// <summary>A pasta das imagens digitais do evento.</summary>
    public string PastaDigital(Evento evento) => Path.Combine(Pasta(evento), "Digital");

    /// <summary>
    /// An art name that would leave the art folder resolves to a fixed placeholder name inside that
    /// folder instead of null, so callers always get a path.
    /// </summary>
    public string CaminhoArte(Evento evento, ArteEvento arte) => NomesArquivo.Dentro(PastaArte(evento), arte.Arquivo) ?? Path.Combine(PastaArte(evento), "_arquivo_invalido_.png");

    /// <summary>Todos os eventos, do mais recente para o mais antigo (pela data de criação).</summary>
    public List<Evento> Listar()
    {
        List<Evento> lista = new();
        // Unreadable events are logged and skipped, so one broken folder does not hide the others.
        foreach (string pasta in Directory.EnumerateDirectories(PastaRaiz))
        {
            string arquivo = Path.Combine(pasta, ArquivoEvento);
            if (!File.Exists(arquivo) && !File.Exists(arquivo + ".bak")) continue;
            Evento? evento = ArquivoJson.Carregar<Evento?>(arquivo, () => null);
            if (evento is null) { Log.Aviso($"Evento ignorado, configuração ilegível: {pasta}"); continue; }
            // The folder name overrides any id stored in the JSON, so a renamed folder is read
            // under its new name.
            evento.Id = Path.GetFileName(pasta);
            Completar(evento, arquivo);
            lista.Add(evento);
        }
        return lista.OrderByDescending(e => e.CriadoEm).ToList();
    }

    /// <summary>Lê um evento pelo id; null se não existir ou estiver ilegível.</summary>
    public Evento? Carregar(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        string arquivo = Path.Combine(PastaRaiz, id, ArquivoEvento);
        Evento? evento = ArquivoJson.Carregar<Evento?>(arquivo, () => null);
        if (evento is not null) { evento.Id = id; Completar(evento, arquivo); }
        return evento;
    }

    /// <summary>
    /// Files without Config or Textos get fresh ones, and empty texts are filled in, so later code
    /// can use them without null checks.
    /// </summary>
    private static void Completar(Evento evento, string arquivo)
    {
        evento.Config ??= new ConfigEvento();
        evento.Config.Textos ??= new TextosEvento();
        evento.Config.Textos.PreencherVazios();
        // Use o carimbo antigo quando existir: assim dois computadores
        // leem o mesmo número para um registro sem carimbo, em vez de o perderem.
        if (string.IsNullOrWhiteSpace(evento.TicksNuvem)) evento.TicksNuvem = TicksGravados(arquivo) ?? evento.CriadoEm.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>O carimbo (em texto) que o evento já tinha gravado — nunca a partir da data atual, que mudaria a cada leitura.</summary>
    private static string? TicksGravados(string arquivo)
    {
        // The main file is tried first, then the .bak; the first one with a parseable string
        // CriadoEm wins.
        foreach (string caminho in new[] { arquivo, arquivo + ".bak" })
        {
            try
            {
                if (!File.Exists(caminho)) continue;
                using FileStream leitura = new(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using JsonDocument documento = JsonDocument.Parse(leitura, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // The raw JSON is read so the stored CriadoEm text is what counts. It is parsed as
                // a DateTimeOffset, and its Ticks are the clock-time ticks of that value, not a
                // UTC conversion.
                if (documento.RootElement.ValueKind == JsonValueKind.Object
                    && documento.RootElement.TryGetProperty(nameof(Evento.CriadoEm), out JsonElement criado)
                    && criado.ValueKind == JsonValueKind.String
                    && criado.TryGetDateTimeOffset(out DateTimeOffset quando)) return quando.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // Returns null when neither file has a usable CriadoEm; Completar then falls back to the
        // ticks of the deserialized CriadoEm.
        return null;
    }

    public void Salvar(Evento evento)
    {
        // Ensures a timestamp exists before writing. Invariant culture keeps the digits
        // independent of the machine's locale.
        if (string.IsNullOrWhiteSpace(evento.TicksNuvem)) evento.TicksNuvem = evento.CriadoEm.Ticks.ToString(CultureInfo.InvariantCulture);
        ArquivoJson.Salvar(Path.Combine(Pasta(evento), ArquivoEvento), evento);
    }

    /// <summary>
    /// Cria o evento a partir de arquivos de arte já escolhidos pelo usuário.
    /// Cada arte que passar na análise é copiada para a pasta do evento.
    /// </summary>
    public (Evento? Evento, List<string> Erros) Criar(string nome, IEnumerable<string> arquivosArte, DateTime? data = null)
    {
        List<string> erros = new();
        nome = nome.Trim();
        // A blank name stops the method before any art is analysed.
        if (nome.Length == 0) { erros.Add("Informe o nome do evento."); return (null, erros); }

        List<(string Origem, ResultadoAnalise Analise)> validas = new();
        foreach (string arquivo in arquivosArte)
        {
            // Every file is analysed even after another one fails. Errors and warnings are
            // prefixed with the file name, so the returned list can be non-empty even on success.
            var analise = AnalisadorArte.Analisar(arquivo);
            string nomeArquivo = Path.GetFileName(arquivo);
            erros.AddRange(analise.Erros.Select(e => $"{nomeArquivo}: {e}"));
            erros.AddRange(analise.Avisos.Select(a => $"{nomeArquivo}: {a}"));
            if (analise.Valida) validas.Add((arquivo, analise));
        }
        // No folder exists yet at this point, so an event with no valid art leaves nothing on
        // disk.
        if (validas.Count == 0) { erros.Add("Nenhuma arte válida. O evento não foi criado."); return (null, erros); }

        // The id is the date plus the sanitized name. On a clash it gets " (2)", " (3)" and so on,
        // so a second "Festa" on the same day becomes prefix_Festa (2).
        string prefixo = (data ?? DateTime.Now).ToString("yyyy-MM-dd");
        string id = prefixo + "_" + NomesArquivo.Sanitizar(nome), pasta = Path.Combine(PastaRaiz, id);
        for (int i = 2; Directory.Exists(pasta); i++) { id = $"{prefixo}_{NomesArquivo.Sanitizar(nome)} ({i})"; pasta = Path.Combine(PastaRaiz, id); }

        Evento evento = new() { Id = id, Nome = nome, CriadoEm = data ?? DateTime.Now };
        evento.TicksNuvem = evento.CriadoEm.Ticks.ToString(CultureInfo.InvariantCulture);
        evento.Config.TipoExemplo = FotosExemplo.SugerirPeloNome(nome);
        // Folders are created only after validation. Each valid art is then copied in under a free
        // name, and the event is saved once at the end.
        CriarPastas(evento);

        foreach (var (origem, analise) in validas)
            evento.Artes.Add(CopiarArte(evento, origem, analise));

        Salvar(evento);
        Log.Info($"Evento criado: {id} com {evento.Artes.Count} arte(s).");
        return (evento, erros);
    }

    /// <summary>
    /// Cria um evento novo com a configuração e as artes do evento de onde veio.
    /// O link da marca e a senha da galeria ficam de fora.
    /// </summary>
    public Evento? Duplicar(Evento origem, string nome)
    {
        nome = nome.Trim();
        if (nome.Length == 0) return null;
        // Uses the same id scheme as Criar, always dated today.
        string prefixo = DateTime.Now.ToString("yyyy-MM-dd"), id = prefixo + "_" + NomesArquivo.Sanitizar(nome), pasta = Path.Combine(PastaRaiz, id);
        for (int i = 2; Directory.Exists(pasta); i++) { id = $"{prefixo}_{NomesArquivo.Sanitizar(nome)} ({i})"; pasta = Path.Combine(PastaRaiz, id); }

        // Copia pelo formato em vez de escrever tudo à mão: todo campo novo do evento já vem junto.
        Evento novo = JsonSerializer.Deserialize<Evento>(JsonSerializer.Serialize(origem, ArquivoJson.Opcoes), ArquivoJson.Opcoes)!;
        // The JSON round trip gives a deep copy, so lists such as Artes do not share objects with
        // the source. The identity, name, creation time and timestamp are then replaced.
        novo.Id = id;
        novo.Nome = nome;
        novo.CriadoEm = DateTime.Now;
        novo.TicksNuvem = novo.CriadoEm.Ticks.ToString(CultureInfo.InvariantCulture);
        // Config can come back null from the copy.
        novo.Config ??= new ConfigEvento();
        // O link da marca e a senha da galeria não passam para o evento novo.
        novo.Config.LinkMarca = null;
        novo.Config.SenhaGaleria = null;
        // Only the art folder tree is copied. Relative paths are kept, so each copied Arquivo and
        // Projeto still resolves, including the Recursos subfolder. Originals, prints and state
        // are not carried over.
        CriarPastas(novo);
        if (Directory.Exists(PastaArte(origem)))
            foreach (string arquivo in Directory.EnumerateFiles(PastaArte(origem), "*", SearchOption.AllDirectories))
            {
                string destino = Path.Combine(PastaArte(novo), Path.GetRelativePath(PastaArte(origem), arquivo));
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                File.Copy(arquivo, destino, overwrite: true);
            }
        // Os arquivos da aparência que ficam na pasta do evento vão junto.
        CopiarAparencia(origem, novo);
        // The event is saved only after its files are in place.
        Salvar(novo);
        Log.Info($"Evento duplicado: {origem.Id} -> {id}.");
        return novo;
    }

    /// <summary>Copia os arquivos que a aparência referencia da pasta do evento de origem para a do evento novo, sem sobrescrever.</summary>
    private void CopiarAparencia(Evento origem, Evento novo)
    {
        // Referenced names are compared case-insensitively, so a file named twice is copied once.
        // A missing Config counts as a default one.
        foreach (string nome in AparenciaTelas.ArquivosUsados(origem.Config ?? new ConfigEvento()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Nome de fora da pasta fica fora da cópia.
            try
            {
                string? fonte = NomesArquivo.Dentro(Pasta(origem), nome), destino = NomesArquivo.Dentro(Pasta(novo), nome);
                // Skips any name that escapes the event folder, any missing source and any
                // existing destination. A failed copy is logged and the loop continues.
                if (fonte is null || destino is null || !File.Exists(fonte) || File.Exists(destino)) continue;
                File.Copy(fonte, destino);
            }
            catch (Exception ex) { Log.Aviso($"Não foi possível copiar o arquivo {nome} para o evento duplicado.", ex); }
        }
    }

    /// <summary>Copia uma arte para o evento e guarda as áreas do recorte.</summary>
    public (ArteEvento? Arte, List<string> Erros) AdicionarArte(Evento evento, string arquivo)
    {
        var analise = AnalisadorArte.Analisar(arquivo);
        var erros = analise.Erros.Concat(analise.Avisos).ToList();
        // Warnings are returned alongside errors even when the art is accepted; an invalid file
        // changes nothing.
        if (!analise.Valida) return (null, erros);

        CriarPastas(evento);
        var arte = CopiarArte(evento, arquivo, analise);
        // The art is added and the whole event is saved in one step.
        evento.Artes.Add(arte);
        Salvar(evento);
        return (arte, erros);
    }

    /// <summary>Troca o arquivo de uma arte existente; o encaixe das fotos continua se o formato e o tamanho não mudaram.</summary>
    public (bool Sucesso, List<string> Erros) TrocarArte(Evento evento, ArteEvento arte, string novoArquivo)
    {
        var analise = AnalisadorArte.Analisar(novoArquivo);
        var erros = analise.Erros.Concat(analise.Avisos).ToList();
        // An invalid replacement leaves the art and the folder untouched.
        if (!analise.Valida) return (false, erros);

        CriarPastas(evento);
        var nova = CopiarArte(evento, novoArquivo, analise);
        // A nova arte assume o lugar: o arquivo, o formato e os buracos.
        bool estruturaIgual = nova.Formato == arte.Formato && nova.LarguraArte == arte.LarguraArte && nova.AlturaArte == arte.AlturaArte;
        bool posicoesSumiram = !estruturaIgual;
        // The existing ArteEvento object is updated in place, so anything already holding it sees
        // the new file.
        arte.Arquivo = nova.Arquivo;
        arte.Nome = nova.Nome;
        arte.Formato = nova.Formato;
        arte.LarguraArte = nova.LarguraArte;
        arte.AlturaArte = nova.AlturaArte;
        // Se o encaixe ainda serve, ele continua valendo; se mudou, recomeça por ele.
        if (!estruturaIgual) { arte.Buracos = nova.Buracos; arte.Poses = new(); }
        // O layout do editor e os QRs eram da arte antiga, então são descartados ao trocar.
        arte.Projeto = null;
        arte.Qrs = new();
        if (posicoesSumiram) arte.Ajuste = new();
        Salvar(evento);
        Log.Info($"Arte trocada no evento {evento.Id}: {arte.Arquivo}.");
        return (true, erros);
    }

    /// <summary>Onde moram as imagens do layout do editor: dentro da pasta do evento, assim copiar a pasta leva tudo junto.</summary>
    public string PastaRecursosLayout(Evento evento) => Path.Combine(PastaArte(evento), "Recursos");

    /// <summary>
    /// O layout do editor salvo para essa arte ou, se não houver ou estiver ilegível, um layout montado a partir da arte PNG.
    /// </summary>
    public ProjetoLayout AbrirLayout(Evento evento, ArteEvento arte)
    {
        // A saved layout name is resolved only inside the art folder. A missing, escaping or
        // unreadable layout falls back to one rebuilt from the PNG.
        if (!string.IsNullOrWhiteSpace(arte.Projeto))
        {
            string? arquivo = NomesArquivo.Dentro(PastaArte(evento), arte.Projeto);
            ProjetoLayout? projeto = arquivo is null ? null : ArquivoJson.Carregar<ProjetoLayout?>(arquivo, () => null);
            if (projeto is not null) return projeto;
            Log.Aviso($"Layout {arte.Projeto} ilegível; abrindo a partir da arte PNG.");
        }
        // The PNG is imported into Recursos first, so the rebuilt layout refers to a resource file
        // name.
        string fundo = ImportarRecurso(evento, CaminhoArte(evento, arte));
        return ProjetoLayout.DeArte(arte.Formato, fundo, arte.LarguraArte, arte.AlturaArte, arte.Buracos, arte.PosesDosBuracos());
    }

    /// <summary>Copia uma imagem avulsa para a pasta de recursos do evento; conteúdo igual a outro já copiado aproveita o que está lá, outro conteúdo ganha sufixo.</summary>
    public string ImportarRecurso(Evento evento, string arquivo)
    {
        string pasta = PastaRecursosLayout(evento);
        Directory.CreateDirectory(pasta);
        // The extension is lowercased so the comparison and the new name agree: "Fundo.PNG" is
        // stored as Fundo.png.
        string extensao = Path.GetExtension(arquivo).ToLowerInvariant();
        string? igual = RecursoIgual(pasta, arquivo, extensao);
        if (igual is not null) return igual;
        // The name is sanitized and made free with -2, -3 suffixes. Only the file name is
        // returned, relative to the resource folder.
        string destino = NomesArquivo.CaminhoLivre(Path.Combine(pasta, NomesArquivo.Sanitizar(Path.GetFileNameWithoutExtension(arquivo)) + extensao));
        File.Copy(arquivo, destino);
        return Path.GetFileName(destino);
    }

    /// <summary>O nome com que o recurso já está na pasta, quando bate em tamanho, extensão e conteúdo com ele; sem isso a pasta cresceria a cada importação de um recurso idêntico.</summary>
    private static string? RecursoIgual(string pasta, string arquivo, string extensao)
    {
        try
        {
            FileInfo recurso = new(arquivo);
            if (!recurso.Exists) return null;
            byte[]? hash = null;
            foreach (FileInfo ja in new DirectoryInfo(pasta).EnumerateFiles())
            {
                // Cheap checks come first: only files with the same length and extension are
                // considered.
                if (ja.Length != recurso.Length || !string.Equals(ja.Extension, extensao, StringComparison.OrdinalIgnoreCase)) continue;
                // A source that already sits in the folder is matched by its path, without
                // hashing.
                if (string.Equals(ja.FullName, recurso.FullName, StringComparison.OrdinalIgnoreCase)) return ja.Name;
                // The source is hashed at most once, and only if some candidate passes the cheaper
                // checks.
                hash ??= Hash(recurso.FullName);
                if (hash.AsSpan().SequenceEqual(Hash(ja.FullName))) return ja.Name;
            }
        }
        catch (Exception ex) { Log.Aviso($"Não foi possível comparar o recurso {Path.GetFileName(arquivo)} com os já importados; ele será copiado.", ex); }
        // A failed comparison is logged and treated as no match, which leads to a fresh copy.
        return null;
    }

    private static byte[] Hash(string caminho)
    {
        using FileStream fs = new(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // The sharing flags let the file be hashed while other handles have it open for writing or
        // deletion.
        return System.Security.Cryptography.SHA256.HashData(fs);
    }

    /// <summary>
    /// Salva o layout do editor como arte do evento: o PNG final, o .layout.json ao lado (para reabrir) e os QRs à parte.
    /// Ao refazer uma arte que já é de layout, o PNG antigo e o layout antigo são trocados — as áreas configuradas para ele valem para o novo.
    /// </summary>
    public (ArteEvento? Arte, List<string> Erros) SalvarLayout(Evento evento, ArteEvento? arte, ProjetoLayout projeto, string nome)
    {
        List<string> erros = new();
        // An empty layout is refused before anything is rendered or written.
        if (projeto.FotosPorSessao == 0) { erros.Add("Coloque pelo menos um espaço de foto no layout."); return (null, erros); }
        // A blank name falls back to the format's name.
        nome = string.IsNullOrWhiteSpace(nome) ? Formatos.Nome(projeto.Formato) : nome.Trim();
        string? arquivoAntigo = arte?.Arquivo, projetoAntigo = arte?.Projeto;
        // A remake needs both an old PNG and an old layout. An art made from a plain PNG gets a
        // new layout file, and its old PNG is kept.
        bool refazer = !string.IsNullOrWhiteSpace(projetoAntigo) && !string.IsNullOrWhiteSpace(arquivoAntigo);
        CriarPastas(evento);

        // The image is disposed when the block ends, after its bytes and size have been used.
        var (imagem, buracos) = RenderizadorLayout.Renderizar(projeto, PastaRecursosLayout(evento));
        using (imagem)
        {
            // The renderer returns only holes that lie inside the art. A count below the layout's
            // photo spaces therefore means some lie outside, and nothing is written.
            if (buracos.Count != projeto.EspacosDeFoto) { erros.Add("Há espaço de foto fora da arte. Arraste-o para dentro."); return (null, erros); }

            string baseNome = NomesArquivo.Sanitizar(nome);
            // On a remake the name advances from the old one, for example Prata.png to
            // Prata-2.png, so the file the event still references is not overwritten. CaminhoLivre
            // adds a further suffix if that name is taken.
            string caminho = NomesArquivo.CaminhoLivre(Path.Combine(PastaArte(evento), ProximoNome(baseNome, refazer ? arquivoAntigo : null) + ".png"));
            File.WriteAllBytes(caminho, Imagens.ParaPng(imagem));
            // Prata-2.png gets Prata-2.layout.json beside it; ApagarVersaoAntiga depends on this
            // pairing.
            string projetoArquivo = Path.ChangeExtension(caminho, ".layout.json");
            ArquivoJson.Salvar(projetoArquivo, projeto);

            bool novo = arte is null;
            arte ??= new();
            // This is computed before the fields are overwritten. A change in format, hole count
            // or photos per session resets the adjustment.
            bool estruturaNova = arte.Formato != projeto.Formato || arte.Buracos.Count != buracos.Count || arte.FotosPorSessao != projeto.FotosPorSessao;
            arte.Arquivo = Path.GetFileName(caminho);
            arte.Projeto = Path.GetFileName(projetoArquivo);
            arte.Nome = nome;
            arte.Formato = projeto.Formato;
            arte.LarguraArte = imagem.Width;
            arte.AlturaArte = imagem.Height;
            arte.Buracos = buracos;
            arte.Poses = projeto.Poses();
            // The QRs are copied, so later edits to the project do not change the stored art.
            arte.Qrs = projeto.Qrs.Select(q => q.Copiar()).ToList();
            if (estruturaNova) arte.Ajuste = new();
            if (novo) evento.Artes.Add(arte);
        }
        // The event is saved first, so the old files are deleted only once it no longer points at
        // them.
        Salvar(evento);
        Log.Info($"Layout do editor salvo no evento {evento.Id}: {arte.Arquivo} ({projeto.FotosPorSessao} foto(s)).");
        if (refazer) ApagarVersaoAntiga(evento, arte, arquivoAntigo!, projetoAntigo!);
        return (arte, erros);
    }

    /// <summary>"Prata" -> "Prata-2"; "Prata-2" -> "Prata-3". Nomes escolhidos de outro jeito não são mexidos.</summary>
    private static string ProximoNome(string baseNome, string? arquivoAntigo)
    {
        // With no old file the base name is used as is.
        if (string.IsNullOrWhiteSpace(arquivoAntigo)) return baseNome;
        string antigo = Path.GetFileNameWithoutExtension(arquivoAntigo);
        if (string.Equals(antigo, baseNome, StringComparison.OrdinalIgnoreCase)) return baseNome + "-2";
        System.Text.RegularExpressions.Match sufixo = System.Text.RegularExpressions.Regex.Match(antigo, "^" + System.Text.RegularExpressions.Regex.Escape(baseNome) + @"-(\d{1,6})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // A suffix up to 999998 is incremented. Anything else, including an unrelated old name,
        // falls back to the plain base name.
        return sufixo.Success && int.TryParse(sufixo.Groups[1].Value, out int indice) && indice < 999_999 ? $"{baseNome}-{indice + 1}" : baseNome;
    }

    /// <summary>Apaga o PNG e o layout antigos de uma arte refeita — só se nada mais NESTE evento os usa.</summary>
    private void ApagarVersaoAntiga(Evento evento, ArteEvento arte, string arquivoAntigo, string projetoAntigo)
    {
        try
        {
            // Nothing is deleted if the new PNG or layout reuses an old name.
            if (string.Equals(arquivoAntigo, arte.Arquivo, StringComparison.OrdinalIgnoreCase) || string.Equals(projetoAntigo, arte.Projeto, StringComparison.OrdinalIgnoreCase)) return;
            // Only a pair whose layout is the PNG name with .layout.json is treated as produced
            // here; other pairs are left alone.
            if (!string.Equals(Path.ChangeExtension(arquivoAntigo, ".layout.json"), projetoAntigo, StringComparison.OrdinalIgnoreCase)) return;
            string pasta = PastaArte(evento);
            // A file that another art in this event still uses is kept.
            bool ainda = evento.Artes.Any(a => string.Equals(a.Arquivo, arquivoAntigo, StringComparison.OrdinalIgnoreCase));
            bool aindaLayout = evento.Artes.Any(a => string.Equals(a.Projeto, projetoAntigo, StringComparison.OrdinalIgnoreCase));
            if (!ainda && NomesArquivo.Dentro(pasta, arquivoAntigo) is { } velha && File.Exists(velha)) File.Delete(velha);
            // The layout's .bak mirror is deleted together with it.
            if (!aindaLayout && NomesArquivo.Dentro(pasta, projetoAntigo) is { } layoutVelho) foreach (string espelho in new[] { layoutVelho, layoutVelho + ".bak" }) if (File.Exists(espelho)) File.Delete(espelho);
        }
        catch (Exception ex) { Log.Aviso($"Não foi possível apagar a versão antiga do layout {arquivoAntigo}.", ex); }
    }

    /// <summary>
    /// The factory supplies a new EstadoEvento when no stored state can be returned.
    /// </summary>
    public EstadoEvento CarregarEstado(Evento evento)
        => ArquivoJson.Carregar(Path.Combine(Pasta(evento), ArquivoEstado), () => new EstadoEvento());

    public void SalvarEstado(Evento evento, EstadoEvento estado)
        => ArquivoJson.Salvar(Path.Combine(Pasta(evento), ArquivoEstado), estado);

    /// <summary>
    /// Calling this again is harmless, since creating an existing folder does nothing.
    /// </summary>
    public void CriarPastas(Evento evento)
    {
        Directory.CreateDirectory(PastaArte(evento));
        Directory.CreateDirectory(PastaOriginais(evento));
        Directory.CreateDirectory(PastaImpressoes(evento));
        Directory.CreateDirectory(PastaDescartadas(evento));
        Directory.CreateDirectory(PastaDigital(evento));
    }

    private ArteEvento CopiarArte(Evento evento, string arquivo, ResultadoAnalise analise)
    {
        // The copy is always named .png, whatever the source extension, under a sanitized and free
        // name. Nome keeps the original unsanitized base name.
        string baseNome = NomesArquivo.Sanitizar(Path.GetFileNameWithoutExtension(arquivo));
        string destino = NomesArquivo.CaminhoLivre(Path.Combine(PastaArte(evento), baseNome + ".png"));
        File.Copy(arquivo, destino);
        return new ArteEvento
        {
            Arquivo = Path.GetFileName(destino),
            Nome = Path.GetFileNameWithoutExtension(arquivo),
            Formato = analise.Formato!.Value,
            LarguraArte = analise.LarguraArte,
            AlturaArte = analise.AlturaArte,
            Buracos = analise.Buracos,
        };
    }
}
