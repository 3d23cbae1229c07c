using System.Text.RegularExpressions;

namespace Cabine.Core.Camera;

/// <summary>
/// Nome comercial das câmeras, como o fotógrafo a reconhece. Sony e Nikon têm o código do modelo
/// traduzido para o nome de venda; as Canon vendidas com dois nomes ganham o outro entre parênteses.
/// Marca sem tabela passa direto.
/// </summary>
public static class NomesCameras
{
    /// <summary>
    /// Pares Canon: código do modelo ↔ nome da linha Rebel do mesmo aparelho.
    /// </summary>
    private static readonly (string Codigo, string Rebel)[] Canon =
    [
        ("4000D", "T100"),
        ("2000D", "T7"),
        ("1300D", "T6"),
        ("1200D", "T5"),
        ("1100D", "T3"),
        ("1000D", "XS"),
        ("850D", "T8i"),
        ("800D", "T7i"),
        ("760D", "T6s"),
        ("750D", "T6i"),
        ("700D", "T5i"),
        ("650D", "T4i"),
        ("600D", "T3i"),
        ("550D", "T2i"),
        ("500D", "T1i"),
        ("450D", "XSi"),
        ("400D", "XTi"), ("350D", "XT"),
        ("250D", "SL3"), ("200D", "SL2"),
        ("100D", "SL1"),
    ];

    /// <summary>Acrescenta o outro nome entre parênteses: "Canon EOS 800D" vira "Canon EOS 800D (Rebel T7i)"
    /// e "Canon EOS Rebel T7i" vira "Canon EOS Rebel T7i (800D)".</summary>
    public static string CanonComOutroNome(string nome)
    {
        var limpo = (nome ?? "").Trim();
        foreach (var (codigo, rebel) in Canon)
        {
            if (Regex.IsMatch(limpo, $@"\bEOS\s+{codigo}\b", RegexOptions.IgnoreCase))
            {
                return limpo + " (Rebel " + rebel + ")";
            }

            if (Regex.IsMatch(limpo, $@"\bREBEL\s+{rebel}\b", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(limpo, @"\bREBEL\b", "Rebel", RegexOptions.IgnoreCase) + " (" + codigo + ")";
            }
        }

        return limpo;
    }

    private static readonly string[] Romanos = ["", "", " II", " III", " IV", " V", " VI", " VII", " VIII", " IX", " X"];

    public static string Comercial(string marca, string modelo)
    {
        var m = (modelo ?? "").Trim();
        if (m.Length == 0)
        {
            return "Câmera " + marca;
        }

        m = Regex.Replace(m, "^" + Regex.Escape(marca) + @"\s+", "", RegexOptions.IgnoreCase);

        var nome = marca.Equals("Sony", StringComparison.OrdinalIgnoreCase) ? Sony(m)
            : marca.Equals("Nikon", StringComparison.OrdinalIgnoreCase) ? Nikon(m)
            : m;

        return marca + " " + nome;
    }

    private static string Sony(string m)
    {
        var up = m.ToUpperInvariant();

        var ilce = Regex.Match(up, @"^ILCE-([79])([RSC]{0,2})(M(\d))?$");
        if (ilce.Success)
        {
            var gen = ilce.Groups[4].Success ? int.Parse(ilce.Groups[4].Value) : 1;
            return "a" + ilce.Groups[1].Value + ilce.Groups[2].Value + (gen < Romanos.Length ? Romanos[gen] : " " + gen);
        }

        var an = Regex.Match(up, @"^ILCE-(1|\d{4})(M(\d))?$");
        if (an.Success)
        {
            var gen = an.Groups[3].Success ? int.Parse(an.Groups[3].Value) : 1;
            return "a" + an.Groups[1].Value + (gen < Romanos.Length ? Romanos[gen] : "");
        }

        var fx = Regex.Match(up, @"^ILME-(FX\d+)$");
        if (fx.Success)
        {
            return fx.Groups[1].Value;
        }

        var rx = Regex.Match(up, @"^DSC-(RX\d+)(M(\d))?$");
        if (rx.Success)
        {
            var gen = rx.Groups[3].Success ? int.Parse(rx.Groups[3].Value) : 1;
            return rx.Groups[1].Value + (gen < Romanos.Length ? Romanos[gen] : " " + gen);
        }

        return m;
    }

    private static string Nikon(string m)
    {
        var z = Regex.Match(m, @"^Z\s*([0-9a-zA-Z]+)(?:_(\d))?$", RegexOptions.IgnoreCase);
        if (z.Success)
        {
            var gen = z.Groups[2].Success ? int.Parse(z.Groups[2].Value) : 1;
            return "Z" + z.Groups[1].Value + (gen < Romanos.Length ? Romanos[gen] : "");
        }

        return m;
    }
}
