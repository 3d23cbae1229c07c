/*
 * Keeps the event's running totals of sessions, photos, prints and failed prints, adding counts
 * and reversing them. Negative arguments count as zero, and subtractions never take a total below
 * zero.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Cabine.Core.Eventos;

/// <summary>
/// Estado acumulado do evento na cabine: sessões, fotos, impressões e falhas de impressão.
/// </summary>
public sealed class EstadoEvento
{
    public int TotalSessoes { get; set; }
    public int TotalImpressoes { get; set; }
    public int TotalFotos { get; set; }

    /// <summary>Impressões que entraram na conta e não saíram em papel.</summary>
    public int FalhasImpressao { get; set; }

    public void ContarSessao(int fotos)
    {
        TotalSessoes++;
        TotalFotos += Math.Max(0, fotos);
    }

    /// <summary>
    /// Estorna o que <see cref="ContarSessao"/> somou.
    /// </summary>
    public void DescontarSessao(int fotos)
    {
        TotalSessoes = Math.Max(0, TotalSessoes - 1);
        TotalFotos = Math.Max(0, TotalFotos - Math.Max(0, fotos));
    }
    public void ContarImpressoes(int copias) => TotalImpressoes += Math.Max(0, copias);

    /// <summary>
    /// Anota uma impressão que NÃO deu em papel: sai da conta de impressões do
    /// evento e entra nas falhas.
    /// </summary>
    public void RegistrarFalhaImpressao(int copias)
    {
        // With 10 prints counted, 2 failed copies leave 8 prints and 2 failures. 3 failed copies
        // against 1 print leave 0 prints but still add 3 failures.
        int n = Math.Max(0, copias);
        TotalImpressoes = Math.Max(0, TotalImpressoes - n);
        FalhasImpressao += n;
    }
}
