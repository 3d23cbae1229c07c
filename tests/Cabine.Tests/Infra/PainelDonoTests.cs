/*
 * Checks PainelDono, which turns a StatusCabine record into the status JSON for the owner's panel
 * and builds a capped diagnostics JSON. It also decides when to send, reduces a status to a
 * signature that ignores counters, and reads server replies with anything malformed turned into
 * null. The Estado* helpers turn raw readings into the state strings the JSON carries, so Status
 * is built with them.
 */
using System.Text.Json.Nodes;
using Cabine.Core.Infra;

namespace Cabine.Tests.Infra;

public class PainelDonoTests
{
    /// <summary>
    /// Two print jobs queued, 15 sheets left with a warning at 20, 3 seconds of latency and 800 MB
    /// free; FilaEmails is −1.
    /// </summary>
    private static readonly StatusCabine Status = new(
        "1.40", "PC-ANA", "ev1", "Festa", "digital_impressa",
        PainelDono.EstadoCamera(pronta: true, erro: false, comAviso: false), null,
        PainelDono.EstadoImpressora(true, ok: true, trabalhosNaFila: 2), "DS620",
        PainelDono.EstadoPapel(true, semPapel: false, restantes: 15, avisarQuandoRestar: 20), 15,
        PainelDono.EstadoInternet(nuvemFora: false, TimeSpan.FromSeconds(3)),
        FilaFotos: 0, FilaFotosDesde: new DateTime(2026, 3, 2, 10, 0, 0), FilaEmails: -1, Sessoes: 3, Fotos: 9,
        Impressoes: 4, FalhasImpressao: 0, Disco: PainelDono.EstadoDisco(800L * 1024 * 1024, false), DiscoLivreMb: 800);

    [Fact]
    public void StatusViraOJsonDoPainel()
    {
        var json = JsonNode.Parse(PainelDono.JsonStatus(Status))!.AsObject();
        // Two queued jobs give atencao, 15 under 20 gives baixo, 3 s gives lenta, and 800 MB gives
        // atencao.
        Assert.Equal(("ok", "atencao", "baixo", "lenta", "atencao"),
            ((string?)json["camera"], (string?)json["impressora"], (string?)json["papel"], (string?)json["internet"], (string?)json["disco"]));
        // A negative mail queue is reported as 0.
        Assert.Equal((0, 15, "PC-ANA"), ((int)json["filaEmails"]!, (int)json["papelRestante"]!, (string?)json["nomePc"]));
        // With no photos queued the since-time is left out, and encerrando is written only when
        // true.
        Assert.Null(json["filaFotosDesde"]);
        Assert.Null(json["cameraDetalhe"]);
        Assert.False(json.ContainsKey("encerrando"));

        var fim = JsonNode.Parse(PainelDono.JsonStatus(Status with { FilaFotos = 2, Encerrando = true }))!;
        // The unspecified-kind time is written with a Z suffix and the same clock time.
        Assert.Equal("2026-03-02T10:00:00Z", (string?)fim["filaFotosDesde"]);
        Assert.True((bool)fim["encerrando"]!);
    }

    [Fact]
    public void DiagnosticoLimitaOsItensEEscondeOsDados()
    {
        // 61 items, the first still running, each detail holding an e-mail address.
        var itens = Enumerable.Range(0, 61)
            .Select(i => new ItemDiagnostico($"item {i}", i == 0 ? SituacaoDiagnostico.Rodando : SituacaoDiagnostico.Ok, "fale com ana@exemplo.com"))
            .ToList();
        var json = JsonNode.Parse(PainelDono.JsonDiagnostico("1.40", null, null, "Festa", itens))!;
        var lista = json["itens"]!.AsArray();
        // The list is cut to MaximoItens, while Resumo still counts all 61.
        Assert.Equal(PainelDono.MaximoItens, lista.Count);
        // A running item is reported as atencao, and the address is replaced by [e-mail].
        Assert.Equal(("atencao", "fale com [e-mail]"), ((string?)lista[0]!["situacao"], (string?)lista[0]!["detalhe"]));
        // With these arguments evento comes out empty and nomePc stays null.
        Assert.Equal(("", null), ((string?)json["evento"], (string?)json["nomePc"]));
        Assert.Equal("60 de 61 ok", PainelDono.Resumo(itens));
    }

    [Theory]
    [InlineData(null, false, true)]
    [InlineData(30, true, false)]
    [InlineData(90, true, true)]
    [InlineData(90, false, false)]
    [InlineData(300, false, true)]
    public void EnviaNoMaximoUmPorMinutoESemMudancaACadaCinco(int? segundosDesdeOUltimo, bool mudou, bool envia)
    {
        var agora = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        DateTime? ultimo = segundosDesdeOUltimo is { } s ? agora.AddSeconds(-s) : null;
        // Nothing sent yet means send at once; with a change, 90 s sends but 30 s does not;
        // without a change it waits until 300 s.
        Assert.Equal(envia, PainelDono.DeveEnviar(agora, ultimo, mudou));
    }

    [Fact]
    public void AssinaturaMudaComOEstadoENaoComOsContadores()
    {
        // Counters such as Fotos and FilaEmails do not change the signature, but the paper state
        // does.
        Assert.Equal(PainelDono.Assinatura(Status), PainelDono.Assinatura(Status with { Fotos = 99, FilaEmails = 3 }));
        Assert.NotEqual(PainelDono.Assinatura(Status), PainelDono.Assinatura(Status with { Papel = PainelDono.PapelAcabou }));
    }

    [Fact]
    public void RespostasDoServidorRuinsViramNull()
    {
        // 12.2 rounds up to 13 seconds, and 99999 is capped at 3600.
        Assert.Equal(13, PainelDono.LerEsperar("{\"esperar\": 12.2}"));
        Assert.Equal(3600, PainelDono.LerEsperar("{\"esperar\": 99999}"));
        // The code is trimmed and upper-cased.
        Assert.Equal("AB12", PainelDono.LerCodigo("{\"codigo\": \" ab12 \"}"));
        // A time without an offset is read as UTC and converted to local time.
        Assert.Equal(new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), PainelDono.LerValidoAte("{\"validoAte\": \"2026-03-02T10:00:00\"}"));
        // Null, empty, non-JSON and array replies give null for all three. A negative wait, a
        // three-character code and a numeric validoAte are each refused.
        Assert.All(new[] { null, "", "não é json", "[1]", "{\"esperar\": -1, \"codigo\": \"AB1\", \"validoAte\": 5}" }, resposta =>
            Assert.Equal((null, null, null), (PainelDono.LerEsperar(resposta), PainelDono.LerCodigo(resposta), PainelDono.LerValidoAte(resposta))));
        // A numeric code is refused, not converted.
        Assert.Null(PainelDono.LerCodigo("{\"codigo\": 1234}"));
    }

    [Fact]
    public void EstadosSeguemOsLimites()
    {
        // Not using paper wins over the out-of-paper flag, and that flag wins over a count of 500;
        // an unknown count gives PapelDesconhecido, and zero means out of paper.
        Assert.Equal(PainelDono.NaoUsa, PainelDono.EstadoPapel(false, true, 0, 20));
        Assert.Equal(PainelDono.PapelAcabou, PainelDono.EstadoPapel(true, true, 500, 20));
        Assert.Equal(PainelDono.PapelDesconhecido, PainelDono.EstadoPapel(true, false, null, 20));
        Assert.Equal(PainelDono.PapelAcabou, PainelDono.EstadoPapel(true, false, 0, 20));
        // A camera that is not ready is Erro with an error and CameraDesligada without one.
        Assert.Equal(PainelDono.Erro, PainelDono.EstadoCamera(false, true, false));
        Assert.Equal(PainelDono.CameraDesligada, PainelDono.EstadoCamera(false, false, false));
        Assert.Equal(PainelDono.Ok, PainelDono.EstadoInternet(false, TimeSpan.FromSeconds(2)));
        Assert.Equal(PainelDono.InternetSem, PainelDono.EstadoInternet(true, null));
        // Unknown free space is Erro only with the error flag and null otherwise; 400 MB is Erro.
        Assert.Equal((PainelDono.Erro, null, PainelDono.Erro), (PainelDono.EstadoDisco(null, true), PainelDono.EstadoDisco(null, false), PainelDono.EstadoDisco(400L << 20, false)));
        // Clock drift of 2 minutes is Ok, 5 minutes behind is Atencao, and 11 minutes is Erro.
        Assert.Equal(
            [SituacaoDiagnostico.Ok, SituacaoDiagnostico.Atencao, SituacaoDiagnostico.Erro],
            new[] { 2, -5, 11 }.Select(m => PainelDono.SituacaoRelogio(TimeSpan.FromMinutes(m))));
    }
}
