/*
 * Maps the driver name Windows reports for a print queue to a fixed catalog of photo printer
 * profiles. Each profile holds brand, model, driver substrings, a DNP flag, how the strip is cut,
 * a typical roll capacity and an instruction for the user. Reconhecer scans the catalog in order
 * and returns the first profile whose substring appears in the driver name, ignoring case. EhDnp,
 * Descrever and Orientacao all build on that lookup. EhVirtual works on its own, flagging queues
 * that take no paper by keywords in the driver or queue name, or by port prefix.
 */
namespace Cabine.App.Impressao;

/// <summary>Uma impressora reconhecida pelo driver que o próprio Windows informou para a fila.</summary>
internal sealed record PerfilImpressora(
    string Marca,
    string Modelo,
    string[] Drivers,
    bool Dnp,
    CorteTirinha Corte,
    int RoloComum,
    string Orientacao)
{
    /// <summary>
    /// Display name used by Descrever, e.g. "DNP" and "DS40" give "DNP DS40".
    /// </summary>
    public string Nome => $"{Marca} {Modelo}";
}

/// <summary>
/// Catálogo das impressoras que o programa conhece, reconhecidas pelo nome do driver da fila.
/// </summary>
internal static class PerfisImpressora
{
    /// <summary>
    /// Shared by every DNP entry, since on these printers the 2-inch cut is switched on by the
    /// program.
    /// </summary>
    private const string DicaDnp =
        "Tirinha: o programa liga o corte de 2 polegadas sozinho. Polaroid e 10x15: corte normal. Papel: 6x4 (15x10).";
    /// <summary>
    /// Shared by the non-DNP cutters except HiTi and Sony, which carry their own paper or cut-mode
    /// wording.
    /// </summary>
    private const string DicaJanela =
        "Tirinha: abra 'Configurar a tirinha na janela da impressora' e escolha o papel 6x4 dividido em 2 (2x6) ou o corte em 2. Depois, imprima a página de teste da tirinha e confirme o corte: sem isso, a tirinha não é impressa.";

    /// <summary>
    /// Order is the match order. Specific models sit before each brand's "(outro modelo)"
    /// catch-all, so a driver named "DNP DS620" matches the DS620 entry rather than the generic
    /// "DNP" one. A RoloComum of 0 means no typical roll capacity is known.
    /// </summary>
    public static readonly IReadOnlyList<PerfilImpressora> Catalogo =
    [
        new("DNP", "DS-RX1 / DS-RX1HS", ["DS-RX1", "RX1HS"], true, CorteTirinha.AutomaticoDnp, 700, DicaDnp),
        new("DNP", "DS620 / DS620A", ["DS620"], true, CorteTirinha.AutomaticoDnp, 400, DicaDnp),
        new("DNP", "DS820 / DS820A", ["DS820"], true, CorteTirinha.AutomaticoDnp, 0, DicaDnp),
        new("DNP", "DS40", ["DS40"], true, CorteTirinha.AutomaticoDnp, 400, DicaDnp),
        new("DNP", "DS80", ["DS80"], true, CorteTirinha.AutomaticoDnp, 0, DicaDnp),
        new("DNP", "QW410", ["QW410"], true, CorteTirinha.AutomaticoDnp, 0, DicaDnp),
        new("DNP", "DP-RX2", ["DP-RX2", "DS-RX2"], true, CorteTirinha.AutomaticoDnp, 0, DicaDnp),
        new("DNP", "(outro modelo)", ["DNP", "DAI NIPPON"], true, CorteTirinha.AutomaticoDnp, 0, DicaDnp),

        new("Mitsubishi", "CP-D70 / D707", ["CP-D70", "CP-D707"], false, CorteTirinha.PelaJanelaDaImpressora,
            400, DicaJanela),
        new("Mitsubishi", "CP-D80 / D90 / K60 / M1", ["CP-D80", "CP-D90", "CP-K60", "CP-M1", "CP-M15"],
            false, CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),
        new("Mitsubishi", "(outro modelo)", ["MITSUBISHI", "CP9550", "CP-9550", "CP-9800", "CP-9810", "CP-W5000"],
            false, CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),

        new("Citizen", "CX-02 / CY-02 / CZ-01", ["CX-02", "CY-02", "CZ-01", "CW-01", "CW-02", "OP900", "CX-02W"],
            false, CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),
        new("Citizen", "(outro modelo)", ["CITIZEN"], false, CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),

        new("HiTi", "P510 / P520 / P525 / P750", ["HITI", "P525L", "P520L", "P510L", "P750L", "P910L"],
            false, CorteTirinha.PelaJanelaDaImpressora, 0,
            "Tirinha: abra 'Configurar a tirinha na janela da impressora' e escolha o papel '6x4 Split (6x2 2 prints)'. Depois, imprima a página de teste da tirinha e confirme o corte: sem isso, a tirinha não é impressa."),

        new("Sony", "UP-DR150 / DR200 / CR10", ["UP-DR150", "UP-DR200", "UP-CR10", "UP-CX1", "SONY"],
            false, CorteTirinha.PelaJanelaDaImpressora, 0,
            "Tirinha: abra 'Configurar a tirinha na janela da impressora' e ligue o corte em 2 (Cut Mode). Depois, imprima a página de teste da tirinha e confirme o corte: sem isso, a tirinha não é impressa."),

        new("Kodak", "305 / 6800 / 6850 / 6900 / 6950 / 605", ["KODAK"], false,
            CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),

        new("Fujifilm", "ASK-300 / ASK-400", ["ASK-300", "ASK-400", "ASK-2000", "FUJIFILM"], false,
            CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),

        new("Sinfonia/Shinko", "CS2 / CE1 / S2145 / S6145",
            ["CHC-S2145", "CHC-S2245", "CHC-S6145", "CHC-S6245", "CHC-S1245", "SINFONIA", "SHINKO"], false,
            CorteTirinha.PelaJanelaDaImpressora, 0, DicaJanela),

        new("Canon", "SELPHY", ["SELPHY"], false, CorteTirinha.NaoCorta, 0,
            "Esta impressora não corta a tirinha: use polaroid ou 10x15 (a tirinha não é impressa nela)."),
    ];

    /// <summary>O primeiro perfil cujo nome de driver aparece no driver da fila, sem diferenciar caixa.</summary>
    public static PerfilImpressora? Reconhecer(string? driver)
    {
        // A null or blank driver yields no profile, so Descrever shows "driver sem nome" and
        // Orientacao gives the generic advice.
        if (string.IsNullOrWhiteSpace(driver)) return null;
        // The first profile with any matching substring wins, even if a later profile would match
        // more closely.
        foreach (var perfil in Catalogo)
            if (perfil.Drivers.Any(d => driver.Contains(d, StringComparison.OrdinalIgnoreCase))) return perfil;
        // No substring matched, so the caller treats the printer as unrecognized.
        return null;
    }

    /// <summary>
    /// An unrecognized driver gives null, and null compared with true is false, so unknown printers
    /// count as not DNP.
    /// </summary>
    public static bool EhDnp(string? driver) => Reconhecer(driver)?.Dnp == true;

    /// <summary>Para a busca automática: fila que não aceita papel, como a Microsoft Print to PDF.</summary>
    public static bool EhVirtual(string? driver, string? nome, string? porta)
    {
        // The driver name and the queue name are both searched, with null treated as empty. For
        // example, "Microsoft Print to PDF" matches on "PDF" in either field.
        foreach (var campo in new[] { driver ?? "", nome ?? "" })
            foreach (var assinatura in new[] { "PDF", "OneNote", "XPS", "Fax", "AnyDesk", "Send to", "Microsoft Print", "Enviar para" })
                if (campo.Contains(assinatura, StringComparison.OrdinalIgnoreCase)) return true;
        // A null port becomes empty, and an empty string starts with none of the prefixes, so it
        // does not mark the queue as virtual.
        var nomePorta = porta ?? "";
        // Reached only when no keyword matched. The queue is then virtual only if its port name
        // begins with one of these prefixes, ignoring case.
        return nomePorta.StartsWith("nul", StringComparison.OrdinalIgnoreCase)
            || nomePorta.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase)
            || nomePorta.StartsWith("FILE:", StringComparison.OrdinalIgnoreCase)
            || nomePorta.StartsWith("AD_Port", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Linha para mostrar: o modelo reconhecido ou o driver cru com "não reconhecido".</summary>
    public static string Descrever(string? driver) =>
        Reconhecer(driver)?.Nome ?? $"modelo não reconhecido ({(string.IsNullOrWhiteSpace(driver) ? "driver sem nome" : driver)})";

    /// <summary>Como esta impressora corta a tirinha: instrução fixa do perfil que o driver informou.</summary>
    public static string Orientacao(string? driver)
    {
        var perfil = Reconhecer(driver);
        // Without a profile there is no strip instruction or roll size, so a fixed text asks for
        // test pages and the cut set in the printer dialog.
        if (perfil is null)
            return "Modelo não reconhecido: imprima uma página de teste de cada formato antes do evento. Para a tirinha, configure o corte na janela da impressora.";
        // Each branch begins with a space so it can be joined to the profile text. For example,
        // DS620 (400) gets the "Rolo comum: 400 fotos" sentence, while DS820 (0) asks the user for
        // the roll capacity.
        var rolo = perfil.RoloComum > 0
            ? $" Rolo comum: {perfil.RoloComum} fotos 10x15 (confira e ajuste a capacidade do rolo)."
            : " Informe quantas fotos cabem no seu rolo.";
        // The profile instruction comes first, then the roll sentence.
        return perfil.Orientacao + rolo;
    }
}
