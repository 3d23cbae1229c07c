/*
 * Keeps an ordered table of photo printer profiles, each with a regular expression, a cut mode and
 * the paper rolls it takes. Reconhecer joins the queue name and the driver name into one text and
 * tests each profile's pattern in table order, so the first match wins. ImpressoesPorRolo turns
 * one roll of a profile into a print count. CapacidadeSugerida asks ImpressoesPorRolo about each
 * of a profile's rolls in turn and keeps the first nonzero answer. The derived flags on each
 * profile, such as whether the DNP block is needed or whether the operator cuts by hand, come only
 * from its cut mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Cabine.Core.Layout;

namespace Cabine.Core.Impressao;

/// <summary>Uma mídia (rolo) que a impressora aceita, com o rendimento de cada tira.</summary>
public sealed record MidiaRolo(
    string Nome,
    int FolhasPorRolo,
    int Folhas10x15PorFolha,
    string Observacao = "");

/// <summary>Como a impressora faz a tirinha 2×6.</summary>
public sealed record PerfilImpressora(
    string Id,
    string Fabricante,
    string Modelo,
    string Padrao,
    int Dpi,
    ModoCorteTirinha Corte,
    string OpcaoCorte,
    IReadOnlyList<MidiaRolo> Midias,
    bool Confirmado,
    string Observacao = "")
{
    /// <summary>O driver DNP exige o bloco “DNP Order Data” ao lado da opção de corte.</summary>
    public bool PrecisaBlocoTfsm => Corte == ModoCorteTirinha.OpcaoDoDriverComBlocoDnp;

    /// <summary>Corta a tirinha sozinha? Nas impressoras manuais a operadora precisa usar a tesoura.</summary>
    public bool CortaTirinha => Corte != ModoCorteTirinha.Manual;

    /// <summary>
    /// The manufacturer and model are joined with a single space, so the DS620 entry reads "DNP
    /// DS620 / DS620A".
    /// </summary>
    public string NomeCompleto => $"{Fabricante} {Modelo}";

    /// <summary>Linha curta para mostrar na lista de impressoras.</summary>
    public string Dica => Confirmado
        ? "Modelo reconhecido e testado."
        : "Modelo reconhecido, ainda não testado com o IxtaLia.";

    /// <summary>Mídia pedida por nome (“6x4”, “6x8”...), ou null se a impressora não a suporta.</summary>
    public MidiaRolo? Midia(string nome)
        => Midias.FirstOrDefault(m => string.Equals(m.Nome, nome, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Base do fabricante e modelo de cada impressora que o IxtaLia conhece, e as mídias que ela aceita.
/// A detecção usa o nome da fila e, quando a fila não diz, o nome do driver.
/// </summary>
public static class PerfisImpressora
{
    private const string AConferir = "a conferir";

    /// <summary>
    /// This one empty array is shared by every profile with no known rolls. For those profiles
    /// Midia always returns null and CapacidadeSugerida returns null.
    /// </summary>
    private static readonly MidiaRolo[] SemMidias = [];

    /// <summary>Impressoras reconhecidas. A ordem importa: o padrão mais específico vem antes do mais genérico.</summary>
    public static readonly IReadOnlyList<PerfilImpressora> Todos =
    [
        // ---- DNP ----------------------------------------------------------------------
        new PerfilImpressora("DNP-RX1", "DNP", "DS-RX1 / DS-RX1HS", @"\bDS-?RX1", 300,
            ModoCorteTirinha.OpcaoDoDriverComBlocoDnp, "CUT_2INCH (DocumentCUTTERCONTROL) + bloco da DNP",
            new[]
            {
                new MidiaRolo("6x4", 700, 1, "papel \"PC (6x4)\" no driver"),
                new MidiaRolo("6x8", 350, 2, "impresso como \"(6x4) x 2\""),
                new MidiaRolo("5x7", 0, 0),
                new MidiaRolo("6x6", 0, 0),
                new MidiaRolo("5x5", 0, 0),
                new MidiaRolo("3.5x5", 0, 0),
            },
            Confirmado: true,
            Observacao: "Testada neste IxtaLia: 300x300, 300x600 e 600x600 dpi; corte de 2\" com firmware 1.10 ou mais novo. " +
                        "O papel restante é lido pela cspstat do HotFolder Print."),

        new PerfilImpressora("DNP-620", "DNP", "DS620 / DS620A", @"\bDS-?620", 300,
            ModoCorteTirinha.OpcaoDoDriverComBlocoDnp, "CUT_2INCH (DocumentCUTTERCONTROL) + bloco da DNP",
            new[]
            {
                new MidiaRolo("6x4", 400, 1),
                new MidiaRolo("6x8", 200, 2, "4 tiras por folha 6x8"),
                new MidiaRolo("5x7", 230, 0),
                new MidiaRolo("6x9", 0, 0),
                new MidiaRolo("6x6", 0, 0),
                new MidiaRolo("3.5x5", 0, 0),
            },
            Confirmado: false,
            Observacao: "2 tiras em 6x4 e 4 tiras em 6x8."),

        new PerfilImpressora("DNP-DS40", "DNP", "DS40", @"\bDS-?40\b", 300,
            ModoCorteTirinha.OpcaoDoDriverComBlocoDnp, "opção 2x6 nas preferências do driver",
            new[]
            {
                new MidiaRolo("6x4", 0, 1),
                new MidiaRolo("6x8", 0, 0),
                new MidiaRolo("5x7", 0, 0),
                new MidiaRolo("6x9", 0, 0),
            },
            Confirmado: false),

        new PerfilImpressora("DNP-DS820", "DNP", "DS820 / DS820A", @"\bDS-?820", 300, ModoCorteTirinha.Manual,
            OpcaoCorte: "a conferir",
            new[] { new MidiaRolo("8x10", 0, 0), new MidiaRolo("8x12", 0, 0), new MidiaRolo("6x8", 0, 0) },
            Confirmado: false,
            Observacao: "Rolo de 8\" (4x6 sai em trio). Corte de tirinha a conferir."),

        new PerfilImpressora("DNP-DS80", "DNP", "DS80", @"\bDS-?80(DX)?\b", 300, ModoCorteTirinha.Manual,
            OpcaoCorte: "sem tirinha conhecida",
            new[] { new MidiaRolo("8x10", 0, 0), new MidiaRolo("8x12", 0, 0) },
            Confirmado: false,
            Observacao: "Só papel 8x10 e 8x12."),

        new PerfilImpressora("DNP-RX2", "DNP", "DP-RX2", @"\b(DP|DS)-?RX2\b", 300,
            ModoCorteTirinha.OpcaoDoDriverComBlocoDnp, "a conferir", SemMidias,
            Confirmado: false,
            Observacao: "Lançamento previsto para 2027."),

        new PerfilImpressora("DNP-QW410", "DNP", "QW410", @"\bQW-?410\b", 300,
            ModoCorteTirinha.OpcaoDoDriverComBlocoDnp, "a conferir",
            new[] { new MidiaRolo("4x6", 0, 1), new MidiaRolo("4x4", 0, 0), new MidiaRolo("4x3", 0, 0, "em par"), new MidiaRolo("4.5x8", 0, 0) },
            Confirmado: false,
            Observacao: "Rolo de 4\" / 4,5\"."),

        // ---- Mitsubishi ---------------------------------------------------------------
        new PerfilImpressora("MITSUBISHI-D70", "Mitsubishi", "CP-D70DW / CP-D707DW", @"\bCP-?D(707|70)D?W?(-S)?\b", 300,
            ModoCorteTirinha.PapelDoDriver, "papel \"5x15x2 Type1\"", SemMidias,
            Confirmado: false,
            Observacao: "Precisa de firmware e driver novos para ter a tirinha 2x6."),

        new PerfilImpressora("MITSUBISHI-D80", "Mitsubishi", "CP-D80DW", @"\bCP-?D80D?W?(-S)?\b", 300,
            ModoCorteTirinha.PapelDoDriver, "papel \"5x15x2 Type1\"", SemMidias,
            Confirmado: false,
            Observacao: "Rebobina a fita: faz 2x6 e 4x6 no mesmo rolo."),

        new PerfilImpressora("MITSUBISHI-D90", "Mitsubishi", "CP-D90DW", @"\bCP-?D90D?W?(-S)?\b", 300,
            ModoCorteTirinha.PapelDoDriver, "papel \"5x15x2 Type1\"", SemMidias,
            Confirmado: false,
            Observacao: "Rebobina a fita: faz de 2x6 até 6x20 no mesmo rolo."),

        new PerfilImpressora("MITSUBISHI-K60", "Mitsubishi", "CP-K60DW-S", @"\bCP-?K60[A-Z]*(-S)?\b", 300,
            ModoCorteTirinha.PapelDoDriver, "papel \"5x15x2 Type1\"", SemMidias,
            Confirmado: false,
            Observacao: "Rebobina a fita: faz 2x6 e 4x6 no mesmo rolo."),

        new PerfilImpressora("MITSUBISHI-M1", "Mitsubishi", "CP-M1", @"\bCP-?M1[A-Z]?\b", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),

        // ---- Citizen ------------------------------------------------------------------
        new PerfilImpressora("CITIZEN-CX02W", "Citizen", "CX-02W", @"\bCX-?02W\b", 300, ModoCorteTirinha.Manual, "a conferir",
            SemMidias, Confirmado: false, Observacao: "Rolo de 6\"."),

        new PerfilImpressora("CITIZEN-CX02", "Citizen", "CX-02", @"\bCX-?02\b", 300,
            ModoCorteTirinha.OpcaoDoDriver, "corte em tiras 2x6 (nome da opção no driver a conferir)",
            new[]
            {
                new MidiaRolo("4x6", 400, 1),
                new MidiaRolo("6x8", 200, 0),
                new MidiaRolo("5x7", 230, 0),
                new MidiaRolo("6x9", 180, 0),
            },
            Confirmado: false,
            Observacao: "300 ou 600 dpi."),

        new PerfilImpressora("CITIZEN-CY02", "Citizen", "CY-02", @"\bCY-?02\b", 300, ModoCorteTirinha.Manual, "a conferir",
            SemMidias, Confirmado: false, Observacao: "Compacta."),

        new PerfilImpressora("CITIZEN-CZ01", "Citizen", "CZ-01", @"\bCZ-?01\b", 300, ModoCorteTirinha.Manual, "a conferir",
            SemMidias, Confirmado: false, Observacao: "Compacta."),

        new PerfilImpressora("CITIZEN-CE01", "Citizen", "CE-01", @"\bCE-?01\b", 300, ModoCorteTirinha.Manual, "a conferir",
            SemMidias, Confirmado: false, Observacao: "Compacta."),

        // ---- HiTi ---------------------------------------------------------------------
        // A P525L usa o driver da P520L.
        new PerfilImpressora("HITI-P5XX", "HiTi", "P510 / P520L / P525L", @"(?=.*\bHiTi).*\bP5(10|20|25)L?\b", 300,
            ModoCorteTirinha.PapelDoDriver, "papel \"6x4 Split (6x2 2 prints)\"",
            new[]
            {
                new MidiaRolo("4x6", 500, 1),
                new MidiaRolo("6x8", 0, 0),
                new MidiaRolo("6x6", 0, 0),
            },
            Confirmado: false,
            Observacao: "A P525L usa o driver da P520L."),

        new PerfilImpressora("HITI-P750", "HiTi", "P750L", @"(?=.*\bHiTi).*\bP750L?\b", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),

        new PerfilImpressora("HITI-P910", "HiTi", "P910L", @"(?=.*\bHiTi).*\bP910L?\b", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),

        // ---- Sony ---------------------------------------------------------------------
        new PerfilImpressora("SONY-DR200", "Sony", "UP-DR200", @"\bUP-?DR200\b", 300,
            ModoCorteTirinha.OpcaoDoDriver, "\"Cut Mode\" com a mídia 2UPC-R204", SemMidias,
            Confirmado: false,
            Observacao: "Driver 2.0 e firmware 1.14."),

        new PerfilImpressora("SONY-DR150", "Sony", "UP-DR150", @"\bUP-?DR150\b", 300,
            ModoCorteTirinha.Manual, "sem corte 2x6 confirmado", SemMidias,
            Confirmado: false,
            Observacao: "A mídia pode estar descontinuada."),

        new PerfilImpressora("SONY-CX1", "Sony", "UP-CX1", @"\bUP-?CX1\b", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),

        // ---- Kodak --------------------------------------------------------------------
        new PerfilImpressora("KODAK-6950", "Kodak", "6950", @"Kodak.*\b6950\b", 300,
            ModoCorteTirinha.OpcaoDoDriver, "a conferir", SemMidias,
            Confirmado: false,
            Observacao: "Corta e faz o refile lateral."),

        new PerfilImpressora("KODAK-OUTRAS", "Kodak", "6800 / 6850 / 6900 / 305 / 605", @"Kodak.*\b(6800|6850|6900|305|605)\b", 300,
            ModoCorteTirinha.Manual, "2x6 a conferir", SemMidias,
            Confirmado: false,
            Observacao: "A 6900 usa mídia compatível com a 6850 e a 605."),

        // ---- Canon --------------------------------------------------------------------
        new PerfilImpressora("CANON-SELPHY", "Canon", "SELPHY", @"\bSELPHY\b", 300, ModoCorteTirinha.Manual,
            OpcaoCorte: "sem cortadora", SemMidias,
            Confirmado: false,
            Observacao: "Papel avulso tamanho postal e impressão lenta: só para teste."),

        // ---- Fujifilm -----------------------------------------------------------------
        new PerfilImpressora("FUJIFILM-ASK300", "Fujifilm", "ASK-300", @"\bASK-?300\b", 300, ModoCorteTirinha.Manual,
            "2x6 a conferir", SemMidias, Confirmado: false, Observacao: "Papel de 4x6 a 6x8."),

        new PerfilImpressora("FUJIFILM-ASK400", "Fujifilm", "ASK-400", @"\bASK-?400\b", 300, ModoCorteTirinha.Manual,
            "2x6 a conferir", SemMidias, Confirmado: false, Observacao: "Papel de 4x6 a 6x8."),

        // ---- Sinfonia / Shinko --------------------------------------------------------
        new PerfilImpressora("SINFONIA-CS2", "Sinfonia", "CS2 (CHC-S6145)", @"\bCHC-?S6145|(?=.*\b(Sinfonia|Shinko)\b).*\bCS-?2\b", 300,
            ModoCorteTirinha.Manual, "2x6 a conferir", SemMidias, Confirmado: false),

        new PerfilImpressora("SINFONIA-S3", "Sinfonia", "S3 (CHC-S2245)", @"\bCHC-?S2245|(?=.*\b(Sinfonia|Shinko)\b).*\bS-?3\b", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),

        // ---- Citizen CW ---------------------------------------------------------------
        new PerfilImpressora("CITIZEN-CW", "Citizen", "CW-01 / CW-02 / OP900II", @"\bCW-?0[12]\b|\bOP-?900", 300,
            ModoCorteTirinha.Manual, "a conferir", SemMidias, Confirmado: false),
    ];

    /// <summary>
    /// Encontra o perfil pelo nome da fila da impressora (e, se necessário, do driver).
    /// Retorna null quando o modelo não está na base.
    /// Padrão com timeout curto; padrão inválido ou travado é ignorado, sem quebrar o reconhecimento.
    /// </summary>
    public static PerfilImpressora? Reconhecer(string? nomeImpressora, string? nomeDriver = null)
    {
        // The outer catch means that any failure while building the text or walking the table ends
        // in null instead of an exception reaching the caller.
        try
        {
            // Both names go into one string with " | " between them. This lets a pattern with a
            // lookahead match across them, for example "HiTi" in the queue name and "P520L" in the
            // driver name. Trim only strips spaces and bars at the ends: a null queue and driver
            // "DS-RX1" gives " | DS-RX1", which becomes "DS-RX1". Two nulls give " | ", which
            // becomes "".
            var texto = $"{nomeImpressora} | {nomeDriver}".Trim(' ', '|');
            // Without this check, an empty text would still be tried against every pattern.
            if (string.IsNullOrWhiteSpace(texto)) return null;

            foreach (var perfil in Todos)
            {
                // The inner try keeps a pattern that fails to parse, or that runs past the time
                // limit, from stopping the search. Only that profile is skipped, and the loop goes
                // on to the next one.
                try
                {
                    // IgnoreCase lets a queue named "ds620" match \bDS-?620. CultureInvariant
                    // keeps the case folding independent of the machine's culture. Limite (250 ms)
                    // is the timeout for each single match. It is read only when this call runs,
                    // after the type's static fields are set, so its place at the end of the class
                    // does no harm.
                    if (Regex.IsMatch(texto, perfil.Padrao, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limite))
                        return perfil;
                }
                catch (Exception) { /* padrão inválido ou travado de um perfil: segue para o próximo */ }
            }
        }
        catch (Exception) { /* texto malformado: reconhecer falha, imprimir não */ }
        // Null comes back both when no pattern matched and when an exception was swallowed, and
        // the caller cannot tell these two cases apart.
        return null;
    }

    /// <summary>
    /// Quantas impressões cabem em um rolo para a mídia escolhida. Zero quando a mídia não é desta
    /// impressora, o formato é inválido ou o rendimento ainda não foi conferido para essa tira.
    /// </summary>
    public static int ImpressoesPorRolo(PerfilImpressora? perfil, FormatoArte formato, MidiaRolo? midia)
    {
        // A missing profile or missing roll counts as zero prints, not as an error.
        if (perfil is null || midia is null) return 0;
        // Any defined value of formato passes, and the result does not otherwise depend on which
        // one it is. A value cast from an integer outside the enum gives 0. Contains uses record
        // value equality, so a MidiaRolo built elsewhere with the same four fields counts as one
        // of this profile's rolls.
        if (!Enum.IsDefined(formato) || !perfil.Midias.Contains(midia)) return 0;
        // The result is sheets per roll times the second factor, with each term raised to at least
        // 0 so a negative field gives 0 and never a negative count. For the DS620, "6x8" gives 200
        // × 2 = 400, while "5x7" gives 230 × 0 = 0 because that yield was left at zero.
        return Math.Max(0, midia.FolhasPorRolo) * Math.Max(0, midia.Folhas10x15PorFolha);
    }

    /// <summary>
    /// Capacidade sugerida para o perfil de cadastro: a primeira mídia com rendimento conferido
    /// para o formato. Null quando nenhuma mídia foi medida.
    /// </summary>
    public static int? CapacidadeSugerida(PerfilImpressora? perfil, FormatoArte formato = FormatoArte.Polaroid)
    {
        // A missing profile gives null rather than 0, which keeps "no suggestion" apart from a
        // real count.
        if (perfil is null) return null;
        // The order of Midias decides the answer: the first roll with a nonzero yield wins, even
        // if a later roll would give more. For the DS-RX1, "6x4" gives 700 × 1 = 700, which is
        // returned before "6x8" is looked at. For the CX-02, "4x6" gives 400.
        foreach (var midia in perfil.Midias)
        {
            // The profile and format are passed through, so the same checks as in
            // ImpressoesPorRolo apply, including the check on an undefined format.
            var impressoes = ImpressoesPorRolo(perfil, formato, midia);
            if (impressoes > 0) return impressoes;
        }
        // This is reached for profiles using SemMidias and for profiles whose rolls all give zero,
        // such as the DS40, where "6x4" is 0 × 1.
        return null;
    }

    // Tempo máximo de cada padrão: padrão travado não pode segurar o reconhecimento.
    private static readonly TimeSpan Limite = TimeSpan.FromMilliseconds(250);
}
