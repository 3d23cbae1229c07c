/*
 * Converts an event's look to and from the JSON a client web link uses, and checks uploaded files
 * before they are kept. PedidoCriar builds the outgoing request from ConfigEvento, its texts and
 * active artworks; LerProposta reads the returned proposal leniently into PropostaMarca; Aplicar
 * writes that proposal back into ConfigEvento and uses GuardarNaVaga to point each slot at a
 * downloaded file. Colours cross the boundary through ParaLink and ParaCabine, which convert
 * between six-digit link colours and eight-digit opaque local ones. Resumo turns a proposal into
 * sentences to check, while NomeArquivo, PrefixoArquivos and VersaoDoArquivo name and version
 * stored uploads. PrepararArquivo and FonteValida inspect upload bytes by content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Cabine.Core.Config;

namespace Cabine.Core.Eventos;

/// <summary>
/// A personalização que o cliente escolhe pelo link do site: o pedido que vai, a proposta que volta, como ela
/// passa para a configuração do evento e a conferência dos arquivos que o cliente enviou.
/// </summary>
public static class MarcaCliente
{
    /// <summary>
    /// Maps an appearance slot to the file stored for it; an unknown slot yields null, the same
    /// result as an empty slot.
    /// </summary>
    public static string? ArquivoDaVaga(ConfigEvento c, string vaga) => vaga switch
    {
        "logo" => c.LogoEvento,
        "fundoInicio" => c.ImagemFundo,
        "fundoInicioEmPe" => c.ImagemFundoEmPe,
        "fundoTelas" => c.ImagemFundoTelas,
        "fundoTelasEmPe" => c.ImagemFundoTelasEmPe,
        "sorria" => c.ImagemSorria,
        "fonte" => c.ArquivoFonteTitulos,
        _ => null
    };

    /// <summary>
    /// Write counterpart of ArquivoDaVaga; an unknown slot is ignored silently, so a misspelled
    /// slot name changes nothing.
    /// </summary>
    private static void GuardarNaVaga(ConfigEvento c, string vaga, string? arquivo)
    {
        switch (vaga)
        {
            case "logo": c.LogoEvento = arquivo; break;
            case "fundoInicio": c.ImagemFundo = arquivo; break;
            case "fundoInicioEmPe": c.ImagemFundoEmPe = arquivo; break;
            case "fundoTelas": c.ImagemFundoTelas = arquivo; break;
            case "fundoTelasEmPe": c.ImagemFundoTelasEmPe = arquivo; break;
            case "sorria": c.ImagemSorria = arquivo; break;
            case "fonte": c.ArquivoFonteTitulos = arquivo; break;
        }
    }

    /// <summary>
    /// Aplicar walks these slots in order, so each one must have a case in both ArquivoDaVaga and
    /// GuardarNaVaga or its file is never stored.
    /// </summary>
    public static readonly IReadOnlyList<string> VagasAparencia =
        new[] { "logo", "fundoInicio", "fundoInicioEmPe", "fundoTelas", "fundoTelasEmPe", "sorria", "fonte" };

    /// <summary>
    /// Frame slots are not in VagasAparencia, so Aplicar never writes them into the configuration.
    /// </summary>
    public static readonly IReadOnlyList<string> VagasMoldura = new[] { "moldura1", "moldura2" };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Cor do Cabine (#RRGGBB ou #AARRGGBB) para o formato que o link aceita (#RRGGBB). O que não é
    /// cor vira o <paramref name="padrao"/>.</summary>
    public static string ParaLink(string? cor, string padrao)
    {
        // A missing colour becomes an empty string and falls through to padrao. Example:
        // "#CC112233" has eight hex digits, and dropping the first two (alpha) gives "#112233";
        // "#abc" has three digits and returns padrao.
        var s = (cor ?? "").Trim().TrimStart('#');
        if (s.Length == 8 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            return "#" + s[2..].ToUpperInvariant();   // AARRGGBB: a transparência fica de fora
        // HexNumber parsing rejects any non-hex character, so "12345G" returns padrao; "ff8800"
        // becomes "#FF8800".
        return s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + s.ToUpperInvariant() : padrao;
    }

    /// <summary>O inverso: cor do link (#RRGGBB) para a do Cabine (#FFRRGGBB, sempre opaca). Nulo se o que
    /// veio não é uma cor.</summary>
    public static string? ParaCabine(string? cor)
    {
        // Only six digits are accepted, so an eight-digit value yields null and callers keep their
        // previous colour. Example: "#1b2350" becomes "#FF1B2350".
        var s = (cor ?? "").Trim().TrimStart('#');
        return s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#FF" + s.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Texts with these property names are neither sent to the link nor overwritten by Aplicar,
    /// because PropriedadesTextos filters them out.
    /// </summary>
    public static readonly IReadOnlySet<string> TextosForaDoLink =
        new HashSet<string>(StringComparer.Ordinal) { "Prepare", "Obrigado", "FotoPronta" };

    /// <summary>
    /// Reflection picks every readable and writable string property of TextosEvento that is not
    /// excluded. PedidoCriar and Aplicar iterate this same set, so the request and the applied
    /// proposal cover the same texts.
    /// </summary>
    private static IEnumerable<PropertyInfo> PropriedadesTextos() => typeof(TextosEvento)
        .GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.CanRead
                                    && !TextosForaDoLink.Contains(p.Name));

    /// <summary>O nome do equipamento como o link o conhece.</summary>
    public static string NomeEquipamento(TipoEquipamento tipo) => tipo switch
    {
        TipoEquipamento.Totem => "totem",
        TipoEquipamento.EspelhoMagico => "espelho",
        _ => "cabine"
    };

    /// <summary>As fontes que o link aceita; qualquer outra fica no padrão do programa.</summary>
    public static readonly IReadOnlySet<string> FontesDoLink = new HashSet<string>(StringComparer.Ordinal)
    {
        "Segoe UI", "Arial", "Arial Black", "Bahnschrift", "Calibri", "Cambria", "Candara", "Comic Sans MS", "Constantia",
        "Corbel", "Courier New", "Gabriola", "Georgia", "Impact", "Ink Free", "Segoe Print", "Segoe Script",
        "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana"
    };

    /// <summary>O pedido (JSON) para o site: equipamento, formatos, tudo que dá para escolher da aparência (fora
    /// as imagens e a fonte, que vêm por upload), os textos que mudaram em relação ao padrão do Cabine, o que já
    /// estava ligado de QR/E-mail/botão e os layouts ativos.</summary>
    public static string PedidoCriar(string nomeEvento, string empresa, ConfigEvento c,
        IEnumerable<(string Nome, int Largura, int Altura)> formatos, bool emPe,
        string equipamento = "cabine", string orientacao = "ambas", string? substitui = null,
        IEnumerable<ArteEvento>? artes = null)
    {
        // padroes carries every default text, while textos carries only the local overrides.
        var padroes = new JsonObject();
        var textos = new JsonObject();
        // A null Textos is treated as all defaults, so no text counts as changed.
        var locais = c.Textos ?? new TextosEvento();
        foreach (var p in PropriedadesTextos())
        {
            var padrao = TextosEvento.Padrao(p.Name);
            padroes[p.Name] = padrao;
            var atual = p.GetValue(locais) as string;
            // A blank text, or one equal to its default, is left out, so the site sees it as
            // unchanged.
            if (!string.IsNullOrWhiteSpace(atual) && atual != padrao) textos[p.Name] = atual;
        }

        // Fallback colours apply when a local colour is not six or eight hex digits; an invalid
        // countdown colour also becomes empty because its padrao is empty. A font outside
        // FontesDoLink is sent as empty, and the logo enums go as names so that Enum.TryParse in
        // Aplicar can read them back.
        var visual = new JsonObject
        {
            ["corFundo"] = ParaLink(c.CorFundo, "#1B2350"),
            ["corDestaque"] = ParaLink(c.CorDestaque, "#29B2A0"),
            ["corTexto"] = ParaLink(c.CorTexto, "#FFFFFF"),
            ["corContagem"] = string.IsNullOrWhiteSpace(c.CorContagem) ? "" : ParaLink(c.CorContagem, ""),
            ["fonte"] = FontesDoLink.Contains(c.FonteTitulos ?? "") ? c.FonteTitulos! : "",
            ["posicaoLogo"] = c.PosicaoLogo.ToString(),
            ["tamanhoLogo"] = c.TamanhoLogo.ToString(),
            ["semMarcaIxtaLia"] = true,
            ["textos"] = textos
        };
        // principal is derived from emPe, while orientacao and equipamento are passed through as
        // given.
        var raiz = new JsonObject
        {
            ["evento"] = nomeEvento,
            ["empresa"] = empresa,
            ["principal"] = emPe ? "emPe" : "deitado",
            ["equipamento"] = equipamento,
            ["orientacao"] = orientacao,
            ["formatos"] = new JsonArray(formatos.Select(f => (JsonNode)new JsonObject
            {
                ["nome"] = f.Nome, ["largura"] = f.Largura, ["altura"] = f.Altura
            }).ToArray()),
            ["textosPadrao"] = padroes,
            ["visual"] = visual
        };
        // Button flags are sent as currently set, so the site starts from the present state.
        raiz["botoes"] = new JsonObject
        {
            ["imprimir"] = c.BotaoImprimirLigado,
            ["qr"] = c.QrLigado,
            ["email"] = c.EmailLigado
        };
        // Only active artworks at least 100 by 100 are sent, at most eight, in the order given.
        raiz["layouts"] = new JsonArray((artes ?? Enumerable.Empty<ArteEvento>())
            .Where(a => a.Ativa && a.LarguraArte >= 100 && a.AlturaArte >= 100)
            .Take(8)
            .Select(a => (JsonNode)new JsonObject
            {
                // An unnamed 1800 by 1200 artwork is sent with the name "1800 × 1200".
                ["nome"] = string.IsNullOrWhiteSpace(a.Nome) ? $"{a.LarguraArte} × {a.AlturaArte}" : a.Nome.Trim(),
                ["largura"] = a.LarguraArte,
                ["altura"] = a.AlturaArte,
                ["fotos"] = a.FotosPorSessao
            }).ToArray());
        if (!string.IsNullOrWhiteSpace(substitui)) raiz["substitui"] = substitui.Trim();   // atualização de um link já existente
        return raiz.ToJsonString(Json);
    }

    /// <summary>A proposta que volta do site, lida do JSON. Nulo se o JSON não serve; o que não bate com o
    /// esperado some em silêncio.</summary>
    public static PropostaMarca? LerProposta(string json)
    {
        JsonObject? raiz;
        JsonObject? visual;
        // Only JsonException is caught, and malformed JSON returns null.
        try { raiz = JsonNode.Parse(json) as JsonObject; visual = raiz?["visual"] as JsonObject; }
        catch (JsonException) { return null; }
        // A root or visual that is not an object rejects the whole proposal; every other field
        // below is optional and falls back to an empty or default value.
        if (raiz == null || visual == null) return null;

        var textos = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only string values are kept, so numbers, nulls or nested objects under textos are
        // skipped.
        if (visual["textos"] is JsonObject t)
            foreach (var (k, v) in t)
                if (v is JsonValue jv && jv.TryGetValue<string>(out var s)) textos[k] = s;

        var arquivos = new Dictionary<string, ArquivoMarca>(StringComparer.Ordinal);
        // Each object entry under arquivos becomes an ArquivoMarca keyed by slot, and non-object
        // entries are dropped. A missing size becomes 0, and missing dimensions stay null.
        if (raiz["arquivos"] is JsonObject arq)
            foreach (var (vaga, v) in arq)
                if (v is JsonObject a)
                    arquivos[vaga] = new ArquivoMarca(Texto(a["nome"]), Texto(a["tipo"]), Numero(a["tamanho"]) ?? 0,
                        Numero(a["largura"]) is { } w ? (int)w : null, Numero(a["altura"]) is { } h ? (int)h : null);

        // A missing versao becomes 0, and a missing or unparsable validade becomes
        // DateTime.MinValue. vencido is true only for the JSON literal true, while SemMarcaIxtaLia
        // is true unless an explicit boolean false arrives.
        return new PropostaMarca(
            Texto(raiz["codigo"]),
            Texto(raiz["evento"]),
            Texto(raiz["estado"]),
            (int)(Numero(raiz["versao"]) ?? 0),
            Data(raiz["enviado"]),
            Data(raiz["validade"]) ?? DateTime.MinValue,
            raiz["vencido"] is JsonValue jvd && jvd.TryGetValue<bool>(out var vencido) && vencido,
            new VisualMarca(
                CorFundo: Texto(visual["corFundo"]), CorDestaque: Texto(visual["corDestaque"]), CorTexto: Texto(visual["corTexto"]),
                CorContagem: Texto(visual["corContagem"]), Fonte: Texto(visual["fonte"]),
                PosicaoLogo: Texto(visual["posicaoLogo"]), TamanhoLogo: Texto(visual["tamanhoLogo"]), Textos: textos,
                SemMarcaIxtaLia: visual["semMarcaIxtaLia"] is not JsonValue jvs || !jvs.TryGetValue<bool>(out var semMarca) || semMarca),
            arquivos,
            Texto(raiz["observacoes"]));
    }

    /// <summary>
    /// Any non-string node, including numbers and JSON null, reads as an empty string, never null.
    /// </summary>
    private static string Texto(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// Numbers are truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
    /// </summary>
    private static long? Numero(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (long)d : null;
    /// <summary>
    /// Text without an offset is taken as UTC. Text with an offset is shifted, so 10:00+03:00
    /// becomes 07:00 UTC.
    /// </summary>
    private static DateTime? Data(JsonNode? n) => DateTime.TryParse(Texto(n), CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Passa para a configuração o que a proposta traz: cores, fonte, posição/tamanho do logo, os
    /// arquivos baixados de cada vaga e os textos (um texto que perde um marcador do padrão volta ao padrão).</summary>
    public static void Aplicar(PropostaMarca p, ConfigEvento c, IReadOnlyDictionary<string, string> arquivosBaixados,
                               IReadOnlyCollection<string>? manterSeAusente = null)
    {
        var v = p.Visual;
        // An invalid or eight-digit colour leaves the current value unchanged.
        c.CorFundo = ParaCabine(v.CorFundo) ?? c.CorFundo;
        c.CorDestaque = ParaCabine(v.CorDestaque) ?? c.CorDestaque;
        // Opaque white is stored as null rather than as a value, and any other invalid colour
        // keeps the current one.
        c.CorTexto = ParaCabine(v.CorTexto) switch { "#FFFFFFFF" => null, var co => co ?? c.CorTexto };
        // A blank countdown colour clears it to null, while a non-blank invalid one keeps the
        // current value.
        c.CorContagem = string.IsNullOrWhiteSpace(v.CorContagem) ? null : ParaCabine(v.CorContagem) ?? c.CorContagem;
        // A listed font is taken as it is. An empty proposal font keeps a current font that is not
        // on the list, and any other case sets null. Example: current "MinhaFonte" and proposal ""
        // stays "MinhaFonte"; current "Arial" and proposal "" becomes null.
        c.FonteTitulos = FontesDoLink.Contains(v.Fonte) ? v.Fonte : (string.IsNullOrEmpty(v.Fonte) && c.FonteTitulos?.Length > 0 && !FontesDoLink.Contains(c.FonteTitulos) ? c.FonteTitulos : null);
        // Enum.TryParse is case-sensitive here and also accepts numeric strings; an unparsable
        // name leaves the current value.
        if (Enum.TryParse<PosicaoLogo>(v.PosicaoLogo, out var pg)) c.PosicaoLogo = pg;
        if (Enum.TryParse<TamanhoLogo>(v.TamanhoLogo, out var tg)) c.TamanhoLogo = tg;
        c.SemMarcaIxtaLia = true;

        // arquivosBaixados maps slot names to local file paths, and each of the seven slots ends
        // up replaced, cleared or kept.
        foreach (var vaga in VagasAparencia)
        {
            if (arquivosBaixados.TryGetValue(vaga, out var arquivo)) GuardarNaVaga(c, vaga, arquivo);
            else if (manterSeAusente == null || !manterSeAusente.Contains(vaga)) GuardarNaVaga(c, vaga, null);   // o que não veio sai, a não ser que deva ficar
        }

        // Every text in the set is rewritten, so a text the proposal omits or leaves blank returns
        // to its default instead of keeping a local edit.
        c.Textos ??= new TextosEvento();
        foreach (var propriedade in PropriedadesTextos())
        {
            var padrao = TextosEvento.Padrao(propriedade.Name);
            var texto = v.Textos.TryGetValue(propriedade.Name, out var t) && !string.IsNullOrWhiteSpace(t) ? t : padrao;
            // Example: with the default "Foto {0} de {1}" and the proposal "Foto {0}", marker {1}
            // is lost, so the default is stored.
            propriedade.SetValue(c.Textos, MantemMarcadores(padrao, texto) ? texto : padrao);
        }
    }

    /// <summary>Se o texto ainda traz cada marcador {0} a {3} que o padrão usa.</summary>
    public static bool MantemMarcadores(string padrao, string texto)
    {
        // Only {0} to {3} are checked, and only their presence counts: order, repetition and extra
        // markers are all accepted.
        for (int i = 0; i < 4; i++)
        {
            var marcador = "{" + i.ToString(CultureInfo.InvariantCulture) + "}";
            if (padrao.Contains(marcador, StringComparison.Ordinal) && !texto.Contains(marcador, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>O que uma proposta pede, em frases, para o cliente conferir antes de aprovar.</summary>
    public static IEnumerable<string> Resumo(PropostaMarca p)
    {
        // A slot without a file reads as "nenhum", and the size is shown only when both width and
        // height arrived.
        string Arquivo(string vaga, string rotulo)
        {
            if (!p.Arquivos.TryGetValue(vaga, out var ar)) return rotulo + ": nenhum";
            return rotulo + ": " + ar.Nome + (ar.Largura is { } w && ar.Altura is { } h ? $" ({w}×{h})" : "");
        }

        yield return Arquivo("logo", "Logo");
        // The logo line is left out when either enum name fails to parse.
        if (Enum.TryParse<PosicaoLogo>(p.Visual.PosicaoLogo, out var pg) && Enum.TryParse<TamanhoLogo>(p.Visual.TamanhoLogo, out var tg))
            yield return "Posição do logo: " + AparenciaTelas.Nome(pg) + ", " + AparenciaTelas.Nome(tg).ToLowerInvariant();
        // Colours are shown exactly as received, without ParaCabine conversion.
        yield return $"Cores: fundo {p.Visual.CorFundo}, botões {p.Visual.CorDestaque}, textos {p.Visual.CorTexto}"
                     + (string.IsNullOrWhiteSpace(p.Visual.CorContagem) ? "" : ", contagem " + p.Visual.CorContagem);
        // An uploaded font file takes precedence over the chosen font name in the summary.
        yield return p.Arquivos.TryGetValue("fonte", out var f) ? "Fonte enviada: " + f.Nome : "Fonte: " + (string.IsNullOrWhiteSpace(p.Visual.Fonte) ? "a padrão do programa" : p.Visual.Fonte);
        yield return Arquivo("fundoInicio", "Fundo da tela inicial (horizontal)");
        yield return Arquivo("fundoInicioEmPe", "Fundo da tela inicial (vertical)");
        yield return Arquivo("fundoTelas", "Fundo das outras telas (horizontal)");
        yield return Arquivo("fundoTelasEmPe", "Fundo das outras telas (vertical)");
        yield return Arquivo("sorria", "Imagem do Sorria");
        // Counts every string text received, including any that equal their default.
        yield return $"Textos mudados: {p.Visual.Textos.Count}";
        var molduras = p.Molduras.Count();
        yield return molduras == 0 ? "Molduras: nenhuma" : $"Molduras enviadas: {molduras}";
    }

    /// <summary>O nome que um envio do cliente ganha aqui: código do link e vaga só com letras e dígitos ASCII,
    /// a versão e a extensão do tipo.</summary>
    public static string NomeArquivo(string codigo, string vaga, string tipo, int versao)
    {
        // An unknown type gets ".bin".
        var extensao = tipo switch { "jpeg" => ".jpg", "png" => ".png", "webp" => ".webp", "ttf" => ".ttf", "otf" => ".otf", _ => ".bin" };
        // Code and slot are cut to 16 and 24 ASCII letters or digits, so separators never reach
        // the name. Example: codigo "ab-12", vaga "logo", tipo "png", versao 3 gives
        // cliente_ab12_logo_v3.png, and an empty code becomes "link".
        var cod = new string((codigo ?? "").Where(char.IsAsciiLetterOrDigit).Take(16).ToArray());
        var nomeVaga = new string((vaga ?? "").Where(char.IsAsciiLetterOrDigit).Take(24).ToArray());
        // Negative versions are written as v0.
        return $"cliente_{(cod.Length > 0 ? cod : "link")}_{nomeVaga}_v{Math.Max(0, versao)}{extensao}";
    }
    /// <summary>
    /// Uses the same filtering and 16-character cut as NomeArquivo, so names built there from a
    /// non-empty filtered code start with this prefix.
    /// </summary>
    public static string PrefixoArquivos(string codigo) => "cliente_" + new string((codigo ?? "").Where(char.IsAsciiLetterOrDigit).Take(16).ToArray()) + "_";
    public static int? VersaoDoArquivo(string? nome)
    {
        // Reads the digits after a final "_v", optionally followed by "-N". Example:
        // cliente_ab12_logo_v3-2.png gives 3. At most nine digits are matched, so the value always
        // fits an int.
        var m = Regex.Match(Path.GetFileNameWithoutExtension(nome ?? ""), "_v(\\d{1,9})(-\\d+)?$");
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var versao) ? versao : null;
    }

    /// <summary>Confere um envio pelo conteúdo, não pela extensão: fonte TTF/OTF pelo formato, imagem tem de ser
    /// do tipo dito. PNG e JPEG já na posição certa passam como vieram; o resto é girado pela orientação gravada
    /// e regravado (JPEG continua JPEG, os demais viram PNG). Devolve os bytes e o tipo final, ou nulo.</summary>
    public static (byte[] Bytes, string Tipo)? PrepararArquivo(byte[]? bytes, string tipo)
    {
        // Null or empty input is rejected before any decoding.
        if (bytes == null || bytes.Length == 0) return null;
        // Fonts skip the image path and come back unchanged when valid.
        if (tipo is "ttf" or "otf") return FonteValida(bytes, tipo) ? (bytes, tipo) : null;
        // The declared type decides which format the decoded content must match; any other type is
        // rejected.
        var formato = tipo switch { "png" => SkiaSharp.SKEncodedImageFormat.Png, "jpeg" => SkiaSharp.SKEncodedImageFormat.Jpeg, "webp" => SkiaSharp.SKEncodedImageFormat.Webp, _ => (SkiaSharp.SKEncodedImageFormat?)null };
        if (formato == null) return null;
        // Any decoding or encoding exception becomes null, the same result as a rejected file.
        try
        {
            using var data = SkiaSharp.SKData.CreateCopy(bytes);
            using var codec = SkiaSharp.SKCodec.Create(data);
            // EncodedFormat comes from the bytes, so a PNG declared as "jpeg" fails here.
            if (codec == null || codec.EncodedFormat != formato.Value || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;
            // A orientação que a câmera gravou no arquivo (EXIF): a imagem sai daqui já girada.
            int graus = codec.EncodedOrigin switch
            {
                SkiaSharp.SKEncodedOrigin.RightTop => 90,
                SkiaSharp.SKEncodedOrigin.BottomRight => 180,
                SkiaSharp.SKEncodedOrigin.LeftBottom => 270,
                _ => 0
            };
            // The shortcut returns the caller's own array rather than a copy.
            if (tipo != "webp" && graus == 0) return (bytes, tipo);
            using var carregada = SkiaSharp.SKBitmap.Decode(codec);
            if (carregada == null) return null;
            // rodada is null when no turn is needed, and a using declaration on null disposes
            // nothing.
            using var rodada = graus == 0 ? null : Cabine.Core.Layout.Imagens.Girar(carregada, graus);
            var fonte = rodada ?? carregada;
            return tipo == "jpeg"
                ? (Cabine.Core.Layout.Imagens.ParaJpeg(fonte, 95, 300), "jpeg")
                : (Cabine.Core.Layout.Imagens.ParaPng(fonte), "png");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Confere que os bytes são uma fonte TrueType/OpenType inteira: cabeçalho sfnt do tipo dito (coleção
    /// TTC não passa), diretório de tabelas dentro do arquivo e as tabelas obrigatórias presentes e coerentes.</summary>
    public static bool FonteValida(byte[] b, string tipo)
    {
        // Twelve bytes is the smallest header the reads below need; the upper bound caps the
        // accepted size.
        if (b == null || b.Length < 12 || b.Length > 26214400) return false;
        // Big-endian readers: ler32 reads 32 bits and ler16 16 bits at byte offset i, with no bounds
        // check of their own.
        uint ler32(int i) => (uint)b[i] << 24 | (uint)b[i + 1] << 16 | (uint)b[i + 2] << 8 | b[i + 3];
        int ler16(int i) => (b[i] << 8) | b[i + 1];
        uint versao = ler32(0);
        // The first four bytes must be one of three accepted version values, grouped by the two
        // flags.
        bool versaoTrueType = versao == 0x00010000 || versao == 0x74727565, versaoCff = versao == 0x4F54544F;
        // A ttf must carry a TrueType-style value, an otf may carry either, and anything else
        // fails.
        if (tipo == "ttf" && !versaoTrueType || tipo == "otf" && !versaoCff && !versaoTrueType || !versaoTrueType && !versaoCff) return false;
        // The table count must be 4 to 64, and its 16-byte records after the 12-byte header must
        // fit; n = 10 needs 172 bytes.
        int n = ler16(4);
        if (n is < 4 or > 64 || 12 + (long)16 * n > b.Length) return false;
        int inicioTabelas = 12 + 16 * n;
        var tabelas = new Dictionary<string, (int Off, int Len)>(StringComparer.Ordinal);
        for (int i = 0; i < n; i++)
        {
            int e = 12 + 16 * i;
            // Each table tag must be printable ASCII.
            for (int j = 0; j < 4; j++) if (b[e + j] is < 32 or > 126) return false;
            var etiqueta = System.Text.Encoding.ASCII.GetString(b, e, 4);
            // Offsets and lengths are read unsigned into long so they cannot wrap negative. Each
            // table must start after the directory, be non-empty, end inside the file and appear
            // only once, which also keeps the int casts in range.
            long off = ler32(e + 8), len = ler32(e + 12);
            if (off < inicioTabelas || len == 0 || off + len > b.Length || !tabelas.TryAdd(etiqueta, ((int)off, (int)len))) return false;
        }
        if (new[] { "cmap", "head", "hhea", "hmtx", "maxp", "name" }.Any(x => !tabelas.ContainsKey(x))) return false;
        bool ttf = tabelas.ContainsKey("glyf") && tabelas.ContainsKey("loca"), cff = tabelas.ContainsKey("CFF ") || tabelas.ContainsKey("CFF2");
        // A CFF-style header needs a CFF table, while a TrueType-style one accepts either glyf
        // with loca or CFF.
        if (versaoCff ? !cff : !ttf && !cff) return false;
        var head = tabelas["head"];
        // head must be at least 54 bytes long and hold a fixed check value at offset 12 and a
        // value from 16 to 16384 at offset 18, all inside the file because the table end was
        // checked.
        if (head.Len < 54 || ler32(head.Off + 12) != 0x5F0F3CF5 || ler16(head.Off + 18) is < 16 or > 16384) return false;
        var maxp = tabelas["maxp"];
        // maxp needs a non-zero 16-bit value at offset 4, and hhea must be at least 36 bytes long.
        return maxp.Len >= 6 && ler16(maxp.Off + 4) > 0 && tabelas["hhea"].Len >= 36;
    }
}
