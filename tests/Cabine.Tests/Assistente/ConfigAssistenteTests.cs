/*
 * Tests the assistant settings against a scratch config folder. The static constructor points
 * XDG_CONFIG_HOME at Raiz before any test runs. Arquivo then checks that ConfigAssistente.Pasta
 * really lies under it and resets config.json. The tests cover a save-and-load round trip, the
 * repair of an out-of-range port or malformed code on load, and the daily print counter restarting
 * on a new day.
 */
using Cabine.Assistente;

namespace Cabine.Tests.Assistente;

public class ConfigAssistenteTests
{
    // A pasta dos ajustes sai de ApplicationData, que no Linux é XDG_CONFIG_HOME (se a pasta existir).
    private static readonly string Raiz = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cabine-testes-assistente")).FullName;
    static ConfigAssistenteTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Raiz);

    private static string Arquivo(string? conteudo = null)
    {
        Assert.StartsWith(Raiz, ConfigAssistente.Pasta);
        var arquivo = Path.Combine(Directory.CreateDirectory(ConfigAssistente.Pasta).FullName, "config.json");
        // Deleting first makes each test start with no file, or only with the content it passes
        // in.
        File.Delete(arquivo);
        if (conteudo != null) File.WriteAllText(arquivo, conteudo);
        return arquivo;
    }

    [Fact]
    public void SalvaECarregaOsAjustesComOCodigoCriado()
    {
        var arquivo = Arquivo();
        var cfg = ConfigAssistente.Carregar();
        Assert.Matches("^[0-9]{6}$", cfg.Codigo);
        Assert.True(File.Exists(arquivo));

        cfg.Porta = 9100;
        cfg.ModoSecundaria = "alternar";
        cfg.ConfigPrincipal.Impressora = "DNP DS-RX1";
        cfg.Contar(3);
        cfg.Salvar();

        var lida = ConfigAssistente.Carregar();
        Assert.Equal((cfg.Codigo, 9100, "alternar", "DNP DS-RX1", 3, 3L, cfg.DiaContagem),
            (lida.Codigo, lida.Porta, lida.ModoSecundaria, lida.ConfigPrincipal.Impressora, lida.ImpressasHoje, lida.TotalImpressas, lida.DiaContagem));
    }

    [Fact]
    public void PortaForaDaFaixaVolta8780ECodigoInvalidoETrocado()
    {
        Arquivo("""{ "Porta": 80, "Codigo": "12a456" }""");
        var cfg = ConfigAssistente.Carregar();
        Assert.Equal(8780, cfg.Porta);
        Assert.Matches("^[0-9]{6}$", cfg.Codigo);

        Arquivo("""{ "Porta": 70000, "Codigo": "654321" }""");
        Assert.Equal((8780, "654321"), (ConfigAssistente.Carregar().Porta, ConfigAssistente.Carregar().Codigo));
    }

    [Fact]
    public void ContagemDoDiaRecomecaNoDiaNovo()
    {
        // The stored day is not today, so the first Contar restarts the daily count: the 7 is
        // dropped and 2 + 1 gives 3, while the total keeps growing, 10 + 3 = 13.
        var cfg = new ConfigAssistente { DiaContagem = "2000-01-01", ImpressasHoje = 7, TotalImpressas = 10 };
        cfg.Contar(2);
        cfg.Contar(1);
        Assert.Equal((3, 13L, DateTime.Now.ToString("yyyy-MM-dd")), (cfg.ImpressasHoje, cfg.TotalImpressas, cfg.DiaContagem));
    }
}
