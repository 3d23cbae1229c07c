/*
 * Builds the booth's status and diagnostic reports as JSON text for the back office and reads the
 * back office's replies, with no network or window access. Small mapping methods turn raw readings
 * into the state strings below, and JsonStatus or JsonDiagnostico then put those strings beside
 * counters and trimmed detail texts. Assinatura and DeveEnviar together decide when a status goes
 * out. Ler parses every reply once for LerEsperar, LerCodigo and LerValidoAte, so a bad reply
 * gives null rather than an exception. The only shared state is the constants and the compiled
 * code pattern.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cabine.Core.Infra;

/// <summary>
/// Painel em tempo real do dono.
///
/// Junta num jornal só o que já existia espalhado (câmera, fila, papel,
/// internet) e o que faltava (o estado em si, o diagnóstico consentido, a
/// finalização a pedido).
///
/// Tudo aqui é puro: monta e lê texto, sem rede e sem janela. Nada do
/// que está aqui chama gateway; o lado do RETAGUARDA decide como guardar e o
/// que mostrar.
/// </summary>
public static class PainelDono
{
    public const string RotaStatus = "api/status";
    public const string RotaDiagnostico = "api/diagnostico";

    /// <summary>
    /// Serves both as the cap on diagnostic items and as the maximum length of nomePc in both
    /// reports.
    /// </summary>
    public const int MaximoItens = 60;

    // O que a bolinha do painel mostra.
    public const string Ok = "ok";
    public const string Atencao = "atencao";
    public const string Erro = "erro";

    // Por que a bolinha da câmera não está verde.
    public const string CameraDesligada = "desligada";   // estar desligada não é erro, lê-se pelo texto

    /// <summary>
    /// Shared by EstadoImpressora and EstadoPapel whenever printing is off.
    /// </summary>
    public const string NaoUsa = "nao_usa";              // o modo desta página não precisa dele
    public const string PapelBaixo = "baixo";
    public const string PapelAcabou = "acabou";
    public const string PapelDesconhecido = "desconhecido";
    public const string InternetLenta = "lenta";
    public const string InternetSem = "sem";

    /// <summary>Com menos que isto livre, o painel avisa.</summary>
    public const long DiscoAviso = 2L * 1024 * 1024 * 1024;   // 2 GB livres
    /// <summary>
    /// Resend period for an unchanged status, which DeveEnviar applies on top of IntervaloMinimo.
    /// </summary>
    public static readonly TimeSpan IntervaloStatus = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan IntervaloMinimo = TimeSpan.FromSeconds(60);
    /// <summary>
    /// EstadoInternet compares this with a strict greater-than, so a reply that took exactly two
    /// seconds still counts as ok.
    /// </summary>
    public static readonly TimeSpan LimiteLenta = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Accepts 4 to 12 uppercase letters or digits. LerCodigo uppercases before matching, so
    /// lowercase replies are also accepted.
    /// </summary>
    private static readonly Regex FormatoCodigo = new("^[A-Z0-9]{4,12}$", RegexOptions.Compiled);

    /// <summary>Com menos que isto livre, a bolinha do disco fica em erro, não só em atenção.</summary>
    public const long DiscoCheio = 500L * 1024 * 1024;   // 500 MB livres

    // ---------- Estado por trás da bolinha ----------

    /// <summary>Câmera: avisa quando está sem as resoluções configuradas.</summary>
    public static string EstadoCamera(bool pronta, bool erro, bool comAviso)
        => !pronta ? (erro ? Erro : CameraDesligada)
         : comAviso ? Atencao : Ok;

    /// <summary>
    /// Impressora: só faz sentido no modo fotos+impressão. Com trabalho
    /// parado na fila, a impressora avisa; falha, erro.
    /// </summary>
    public static string EstadoImpressora(bool usaImpressao, bool ok, int trabalhosNaFila)
        => !usaImpressao ? NaoUsa
        : !ok ? Erro
        : trabalhosNaFila > 0 ? Atencao
        : Ok;

    /// <summary>
    /// Papel: quando a impressora informa quantas folhas restam, o
    /// painel avisa com antecedência; quando não informa, só avisa se o
    /// driver diz que acabou.
    /// </summary>
    public static string EstadoPapel(bool usaImpressao, bool semPapel, int? restantes, int avisarQuandoRestar)
    {
        // The order of these checks sets precedence: a driver reporting no paper wins over any
        // sheet count. With avisarQuandoRestar 20, a count of 15 gives baixo, 21 gives ok, and 0
        // or a negative count gives acabou.
        if (!usaImpressao) return NaoUsa;
        if (semPapel) return PapelAcabou;
        if (restantes is null) return PapelDesconhecido;
        return restantes switch
        {
            <= 0 => PapelAcabou,
            var r when r <= avisarQuandoRestar => PapelBaixo,
            _ => Ok
        };
    }

    /// <summary>Internet: avisa se o RETAGUARDA ficou inacessível ou lento.</summary>
    public static string EstadoInternet(bool nuvemFora, TimeSpan? ultimoTempo)
        => nuvemFora ? InternetSem
         : ultimoTempo is { } t && t > LimiteLenta ? InternetLenta
         : Ok;

    /// <summary>
    /// Returns null for null, blank, or text that FilaErros.Limpar reduces to nothing. Null fields
    /// are then written as JSON null rather than as empty strings.
    /// </summary>
    private static string? Curto(string? texto, int maximo)
        => string.IsNullOrWhiteSpace(texto)
            ? null
            : FilaErros.Limpar(texto.Trim(), maximo) is { Length: > 0 } t ? t : null;

    // ---------- Status ----------

    /// <summary>Texto único do status, no formato do RETAGUARDA.</summary>
    public static string JsonStatus(StatusCabine s)
    {
        var corpo = CorpoStatus(s);
        // The key is only added when true, so a normal status carries no encerrando field at all.
        if (s.Encerrando) corpo["encerrando"] = true;
        return corpo.ToJsonString();
    }

    private static JsonObject CorpoStatus(StatusCabine s)
    {
        // Counters are clamped at zero. filaFotosDesde is only sent while the queue is non-empty,
        // and SpecifyKind relabels it as UTC without converting it, so the caller must already
        // hold a UTC time.
        return new JsonObject
        {
            ["versao"] = s.Versao,
            ["nomePc"] = Curto(s.NomePc, MaximoItens),
            ["evento"] = s.Evento ?? "",
            ["eventoNome"] = Curto(s.EventoNome, 120),
            ["entrega"] = s.Entrega,
            ["camera"] = s.Camera,
            ["cameraDetalhe"] = Curto(s.CameraDetalhe, 120),
            ["impressora"] = s.Impressora,
            ["impressoraDetalhe"] = Curto(s.ImpressoraDetalhe, 120),
            ["papel"] = s.Papel,
            ["papelRestante"] = s.PapelRestante is { } r ? Math.Max(0, r) : null,
            ["internet"] = s.Internet,
            ["filaFotos"] = Math.Max(0, s.FilaFotos),
            ["filaFotosDesde"] = s.FilaFotos > 0 && s.FilaFotosDesde is { } d
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ")
                : null,
            ["filaEmails"] = Math.Max(0, s.FilaEmails),
            ["sessoes"] = Math.Max(0, s.Sessoes),
            ["fotos"] = Math.Max(0, s.Fotos),
            ["impressoes"] = Math.Max(0, s.Impressoes),
            ["falhasImpressao"] = Math.Max(0, s.FalhasImpressao),
            ["disco"] = s.Disco,
            ["discoLivreMb"] = s.DiscoLivreMb is { } m ? Math.Max(0L, m) : null
        };
    }

    /// <summary>
    /// Uma assinatura só de como o cabine está, para o envio não repetir o
    /// que não mudou.
    /// </summary>
    public static string Assinatura(StatusCabine s)
        => $"{s.Camera}|{s.Impressora}|{s.Papel}|{s.Internet}|{s.Evento}|{s.Entrega}|{s.Disco}";

    /// <summary>
    /// Decide se o clique sai para a nuvem agora. No máximo um por minuto,
    /// mesmo que o dono aperte o botão vinte vezes seguidas, e, sem
    /// mudança, de novo a cada cinco minutos enquanto o cabine estiver no ar.
    /// </summary>
    public static bool DeveEnviar(DateTime agoraUtc, DateTime? ultimoEnvioUtc, bool mudou)
    {
        // The first send always goes out. Otherwise at least 60 s must pass. With a last send 90 s
        // ago, a change returns true and no change returns false until 300 s. A change only 30 s
        // after the last send is still held back.
        if (ultimoEnvioUtc is null) return true;
        var passado = agoraUtc - ultimoEnvioUtc.Value;
        return passado >= IntervaloMinimo && (mudou || passado >= IntervaloStatus);
    }

    /// <summary>
    /// O que a nuvem rehusou: quantos segundos passar antes de repetir. Null
    /// quando a resposta nao e esse tipo de rehusa.
    /// </summary>
    public static int? LerEsperar(string? resposta)
        => Ler(resposta)?["esperar"] is JsonValue v
            && v.TryGetValue<double>(out var s) && s >= 0
            ? (int)Math.Ceiling(Math.Min(s, 3600))
            : null;

    // ---------- Diagnóstico ----------

    public static string TextoSituacao(SituacaoDiagnostico situacao) => situacao switch
    {
        SituacaoDiagnostico.Ok => Ok,
        SituacaoDiagnostico.Erro => Erro,
        _ => Atencao
    };

    /// <summary>Texto único do diagnóstico, no formato do RETAGUARDA.</summary>
    public static string JsonDiagnostico(
        string versao, string? nomePc, string? evento, string? eventoNome,
        IEnumerable<ItemDiagnostico> itens)
    {
        // Take stops after MaximoItens, so any items beyond 60 are dropped without notice.
        var lista = new JsonArray();
        foreach (var item in itens.Take(MaximoItens))
            lista.Add(new JsonObject
            {
                ["nome"] = Curto(item.Nome, 80) ?? "",
                ["situacao"] = TextoSituacao(item.Situacao),
                ["detalhe"] = Curto(item.Detalhe, 500) ?? ""
            });
        // Same header fields as the status, so the back office can match a diagnostic to a booth.
        var corpo = new JsonObject
        {
            ["versao"] = versao,
            ["nomePc"] = Curto(nomePc, MaximoItens),
            ["evento"] = evento ?? "",
            ["eventoNome"] = Curto(eventoNome, 120),
            ["itens"] = lista
        };
        return corpo.ToJsonString();
    }

    /// <summary>Resumo do diagnóstico para o toast e o título do painel local.</summary>
    public static string Resumo(IReadOnlyCollection<ItemDiagnostico> itens)
        => $"{itens.Count(i => i.Situacao == SituacaoDiagnostico.Ok)} de {itens.Count} ok";

    /// <summary>O código do cabine que o RETAGUARDA respondeu, ou null.</summary>
    public static string? LerCodigo(string? resposta)
    {
        // A numeric or missing codigo fails TryGetValue<string> and yields null. " ab12 " becomes
        // "AB12" and passes; a three-character code fails the pattern.
        var v = Ler(resposta)?["codigo"] as JsonValue;
        var texto = v != null && v.TryGetValue<string>(out var s) ? s.Trim().ToUpperInvariant() : null;
        return texto != null && FormatoCodigo.IsMatch(texto) ? texto : null;
    }

    /// <summary>Até quando o RETAGUARDA guardou o diagnóstico (hora local), ou null.</summary>
    public static DateTime? LerValidoAte(string? resposta)
    {
        // A time with no offset is taken as UTC, one with an offset is converted to UTC, and the
        // result is then shown in the booth's local time. Non-string or unparsable values give
        // null.
        var v = Ler(resposta)?["validoAte"] as JsonValue;
        return v != null && v.TryGetValue<string>(out var s)
            && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var u)
            ? DateTime.SpecifyKind(u, DateTimeKind.Utc).ToLocalTime()
            : null;
    }

    private static JsonObject? Ler(string? resposta)
    {
        // Blank input, malformed JSON and JSON that is not an object (an array, a number) all
        // return null. Every Ler* method therefore treats them as "no answer".
        if (string.IsNullOrWhiteSpace(resposta)) return null;
        try { return JsonNode.Parse(resposta!) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // ---------- Testes de ponta a ponta ----------

    /// <summary>
    /// Diferença entre o relógio do cabine e o do parceiro (UTC). O desvio
    /// faz foto, sessão e saldo aparecerem na ordem errada; acima de dois
    /// minutos já é para acertar o relógio do Windows.
    /// </summary>
    public static SituacaoDiagnostico SituacaoRelogio(TimeSpan diferenca)
    {
        // Abs makes the booth's clock running ahead or behind count the same. Exactly 2 minutes is
        // Ok, -5 minutes is Atencao, and 11 minutes is Erro.
        var minutos = Math.Abs(diferenca.TotalMinutes);
        return minutos <= 2 ? SituacaoDiagnostico.Ok
             : minutos <= 10 ? SituacaoDiagnostico.Atencao
             : SituacaoDiagnostico.Erro;
    }

    // ---------- Disco ----------

    /// <summary>
    /// Estado da bolinha do disco: null quando a leitura ainda não veio (a
    /// bolinha neutra vale até a primeira), erro quando o cabine já não grava,
    /// e pelo espaço livre nos outros casos.
    /// </summary>
    public static string? EstadoDisco(long? bytesLivres, bool falhouGravar)
        => falhouGravar ? Erro
         : bytesLivres is null ? null
         : bytesLivres >= DiscoCheio
             ? (bytesLivres >= DiscoAviso ? Ok : Atencao)
             : Erro;

    /// <summary>Aviso de disco quase cheio, ou null quando a folga está boa.</summary>
    public static string? AvisoDisco(long bytesLivres, string unidade)
        => bytesLivres < DiscoAviso
            ? $"Disco quase cheio: restam {bytesLivres / 1024.0 / 1024 / 1024:0.0} GB livres em {unidade}. Libere espaço antes que as fotos deixem de ser salvas."
            : null;

    /// <summary>
    /// These cut-offs differ from the status dot. With 3 GB free, EstadoDisco gives ok but this
    /// gives Atencao, and with 800 MB it gives atencao while this gives Erro.
    /// </summary>
    public static SituacaoDiagnostico SituacaoDisco(long bytesLivres)
        => bytesLivres >= 1024L * 1024 * 1024 * 5 ? SituacaoDiagnostico.Ok   // 5 GB
         : bytesLivres >= 1024L * 1024 * 1024 ? SituacaoDiagnostico.Atencao  // 1 GB
         : SituacaoDiagnostico.Erro;
}

/// <summary>
/// Fields carry the state strings produced by the Estado* methods, plus raw counters. CorpoStatus
/// clamps negative counters to zero when writing them. The last three fields are optional, so older
/// callers that omit the disk data still compile, and their status sends null disco fields.
/// </summary>
public sealed record StatusCabine(
    string Versao,
    string? NomePc,
    string? Evento,
    string? EventoNome,
    string Entrega,
    string Camera,
    string? CameraDetalhe,
    string Impressora,
    string? ImpressoraDetalhe,
    string Papel,
    int? PapelRestante,
    string Internet,
    int FilaFotos,
    DateTime? FilaFotosDesde,
    int FilaEmails,
    int Sessoes,
    int Fotos,
    int Impressoes,
    int FalhasImpressao,
    string? Disco = null,
    long? DiscoLivreMb = null,
    bool Encerrando = false);
