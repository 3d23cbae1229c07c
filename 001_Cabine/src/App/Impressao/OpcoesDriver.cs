/*
 * Reads what a printer driver offers from the queue's PrintCapabilities XML: the whole 6x4 (15x10)
 * paper, a split or strip paper, and a 2-inch cut option with the option that turns the cut off.
 * Names stay qualified ("prefix:Local") beside the namespace URI of their prefix, so a new ticket
 * can declare them again under its own prefixes.
 */
using System.Printing;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Cabine.App.Impressao;

/// <summary>Um papel anunciado pelo driver: nome qualificado, namespace, rótulo para o log e tamanho.</summary>
internal sealed record OpcaoPapel(string Nome, string Espaco, string Texto, int LarguraMicrons, int AlturaMicrons);

/// <summary>A opção de corte de 2 polegadas do driver e, se houver, a opção que desliga o corte.</summary>
internal sealed record OpcaoCorte(string Recurso, string EspacoRecurso, string Opcao, string EspacoOpcao,
    string? OpcaoDesligada, string? EspacoDesligada);

/// <summary>O que o driver da impressora oferece para o 15x10 e a tirinha, lido das capacidades da fila.</summary>
internal sealed record OpcoesDriver(OpcaoPapel? Papel15x10, OpcaoPapel? PapelTirinha, OpcaoCorte? CorteTirinha)
{
    private const string Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private static readonly XName Opcao = XName.Get("Option", Psf), Valor = XName.Get("Value", Psf);

    // Papel com duas fotos numa folha 6x4 ("6x4 Split (6x2 2 prints)", "(4x6) x2", "2x6").
    private static readonly Regex Dividido = new(@"split|divid|strip|tirinha|2\s*up|2\s*prints?|2\s*cuts?|2\s*x\s*6|6\s*x\s*2|x\s*2\b", RegexOptions.IgnoreCase);
    private static readonly Regex DuasPolegadas = new(@"2\s*(inch|in\b|pol|"")|2\s*cut|cut\s*2", RegexOptions.IgnoreCase);
    private static readonly Regex Desligado = new(@"off|none|standard|normal|disable|no\s*cut", RegexOptions.IgnoreCase);

    public static OpcoesDriver Analisar(PrintQueue fila)
    {
        XDocument capacidades;
        using (var xml = fila.GetPrintCapabilitiesAsXml()) capacidades = XDocument.Load(xml);
        var recursos = capacidades.Descendants(XName.Get("Feature", Psf)).ToList();

        var papeis = recursos.Where(f => Local(f) == "PageMediaSize").SelectMany(f => f.Elements(Opcao))
            .Select(o => (Papel: Papel(o), Dividido: EhDividido(Local(o), Exibido(o))))
            .Where(p => p.Papel != null).ToList();
        var inteiro = papeis.FirstOrDefault(p => !p.Dividido
            && Em15x10(p.Papel!.LarguraMicrons / 1000.0, p.Papel.AlturaMicrons / 1000.0)).Papel;

        // O corte: uma opção de 2 polegadas num recurso de corte ("Cutter", "Cut Mode"…).
        OpcaoCorte? corte = null;
        foreach (var recurso in recursos.Where(f => Local(f).Contains("cut", StringComparison.OrdinalIgnoreCase)))
        {
            var opcoes = recurso.Elements(Opcao).Where(o => o.Attribute("name") != null).ToList();
            if (opcoes.FirstOrDefault(o => DuasPolegadas.IsMatch(Local(o) + " " + Exibido(o))) is not { } ligada) continue;
            var desligada = opcoes.FirstOrDefault(o => o != ligada && Desligado.IsMatch(Local(o) + " " + Exibido(o)));
            corte = new OpcaoCorte(Nome(recurso), Espaco(recurso), Nome(ligada), Espaco(ligada),
                desligada == null ? null : Nome(desligada), desligada == null ? null : Espaco(desligada));
            break;
        }
        return new OpcoesDriver(inteiro, papeis.FirstOrDefault(p => p.Dividido).Papel, corte);
    }

    /// <summary>O papel é dividido (duas fotos numa folha 6x4), pelo nome ou pelo rótulo do driver.</summary>
    public static bool EhDividido(string? nomePapel, string? rotulo) =>
        Dividido.IsMatch(nomePapel ?? "") || Dividido.IsMatch(rotulo ?? "");

    /// <summary>O tamanho é o papel 15x10 inteiro (152 × 102 mm), em qualquer orientação.</summary>
    public static bool Em15x10(double larguraMm, double alturaMm) =>
        Math.Abs(Math.Max(larguraMm, alturaMm) - 152) <= 3 && Math.Abs(Math.Min(larguraMm, alturaMm) - 102) <= 3;

    /// <summary>Um tamanho de página com largura e altura fixas; os tamanhos livres (sem valor) ficam de fora.</summary>
    private static OpcaoPapel? Papel(XElement opcao)
    {
        int? Medida(string nome) => (int?)opcao.Elements(XName.Get("ScoredProperty", Psf))
            .FirstOrDefault(p => Local(p) == nome)?.Element(Valor);
        if (opcao.Attribute("name") == null || Medida("MediaSizeWidth") is not { } largura || Medida("MediaSizeHeight") is not { } altura)
            return null;
        return new OpcaoPapel(Nome(opcao), Espaco(opcao),
            $"{Exibido(opcao) ?? Local(opcao)} ({largura / 1000.0:0} x {altura / 1000.0:0} mm)", largura, altura);
    }

    private static string Nome(XElement e) => (string?)e.Attribute("name") ?? "";

    private static string Local(XElement e) => Nome(e)[(Nome(e).IndexOf(':') + 1)..];

    private static string Espaco(XElement e) =>
        Nome(e).IndexOf(':') is > 0 and var doisPontos ? e.GetNamespaceOfPrefix(Nome(e)[..doisPontos])?.NamespaceName ?? "" : "";

    private static string? Exibido(XElement e) => e.Elements(XName.Get("Property", Psf))
        .FirstOrDefault(p => Local(p) == "DisplayName")?.Element(Valor)?.Value;
}
