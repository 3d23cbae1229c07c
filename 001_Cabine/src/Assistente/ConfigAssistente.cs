using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.Assistente;

/// <summary>
/// Ajustes do Assistente no disco. Sem banco: um arquivo pequeno que o próprio
/// programa lê e reescreve. Guarda também a contagem do que já passou por aqui.
/// </summary>
public sealed class ConfigAssistente
{
    public static readonly string Pasta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxtaLia", "Assistente");

    /// <summary>A cabine PRINCIPAL alimentada por este PC.</summary>
    public ConfigCabine ConfigPrincipal { get; set; } = new();
    /// <summary>A cabine SECUNDÁRIA.</summary>
    public ConfigCabine ConfigSecundaria { get; set; } = new();

    /// <summary>O modo da cabine secundária: "reserva" (padrão) ou "segunda".</summary>
    public string ModoSecundaria { get; set; } = "reserva";

    public int Porta { get; set; } = 8780;
    public string Codigo { get; set; } = "";
    public long TotalImpressas { get; set; }
    public int ImpressasHoje { get; set; }
    public string DiaContagem { get; set; } = "";

    private static string Arquivo => Path.Combine(Pasta, "config.json");

    public static ConfigAssistente Carregar()
    {
        ConfigAssistente? c = null;
        try
        {
            if (File.Exists(Arquivo))
                c = JsonSerializer.Deserialize<ConfigAssistente>(File.ReadAllText(Arquivo));
        }
        catch (Exception ex) { Log.Aviso("Ajustes do assistente ilegíveis; começando do padrão.", ex); }
        c ??= new ConfigAssistente();

        // o código é a chave digitada no app: seis dígitos
        if (c.Codigo.Length != 6 || !c.Codigo.All(char.IsDigit))
        {
            c.Codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            c.Salvar();
        }
        if (c.Porta is < 1024 or > 65535) c.Porta = 8780;
        return c;
    }

    public void Salvar()
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            var tmp = Arquivo + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, Arquivo, overwrite: true);
        }
        catch (Exception ex) { Log.Aviso("Não foi possível salvar os ajustes do assistente.", ex); }
    }

    public void Contar(int copias)
    {
        var dia = DateTime.Now.ToString("yyyy-MM-dd");
        if (DiaContagem != dia) { DiaContagem = dia; ImpressasHoje = 0; }
        ImpressasHoje += copias;
        TotalImpressas += copias;
    }
}
