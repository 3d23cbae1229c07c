/*
 * Checks how PerfisImpressora matches a printer profile from a queue name or a driver name, and
 * how a profile, an art format and a media give prints per roll and a suggested capacity.
 */
using Cabine.Core.Impressao;
using Cabine.Core.Layout;

namespace Cabine.Tests.Impressao;

public class PerfisImpressoraTests
{
    [Fact]
    public void FilaReconhecidaDaImpressoesPorRoloECapacidade()
    {
        // Extra words around the model in the queue name do not stop the match.
        var ds620 = PerfisImpressora.Reconhecer("DNP DS620 (Salão)")!;
        Assert.Equal("DNP-620", ds620.Id);
        Assert.True(ds620.PrecisaBlocoTfsm);
        // A strip on this media yields 400 prints per roll, the same as the suggested capacity.
        Assert.Equal(400, PerfisImpressora.ImpressoesPorRolo(ds620, FormatoArte.Tirinha, ds620.Midia("6X8")));
        Assert.Equal(400, PerfisImpressora.CapacidadeSugerida(ds620));

        // With no queue name, the driver name alone finds the profile.
        var rx1 = PerfisImpressora.Reconhecer(null, "DS-RX1")!;
        Assert.Equal(700, PerfisImpressora.CapacidadeSugerida(rx1));
        // Rolo de outra impressora, formato fora do enum, rolo sem rendimento e perfil sem rolos.
        Assert.Equal(0, PerfisImpressora.ImpressoesPorRolo(ds620, FormatoArte.Tirinha, rx1.Midia("6x4")));
        Assert.Equal(0, PerfisImpressora.ImpressoesPorRolo(ds620, (FormatoArte)99, ds620.Midia("6x4")));
        Assert.Null(PerfisImpressora.CapacidadeSugerida(PerfisImpressora.Reconhecer("DNP DS40")));
        Assert.Null(PerfisImpressora.CapacidadeSugerida(PerfisImpressora.Reconhecer("Mitsubishi CP-D80DW")));
        // A null profile gives no capacity.
        Assert.Null(PerfisImpressora.CapacidadeSugerida(null));
    }

    /// <summary>
    /// Case and hyphens in the queue name do not matter. A model given only as the driver is found
    /// when the queue names the brand, but the same model as the queue name alone is not. A generic
    /// PDF printer and null inputs match nothing.
    /// </summary>
    [Theory]
    [InlineData("ds-620a", null, "DNP-620")]
    [InlineData("DS80DX", null, "DNP-DS80")]
    [InlineData("HiTi balcão", "P520L", "HITI-P5XX")]
    [InlineData("P520L", null, null)]
    [InlineData("Microsoft Print to PDF", "Microsoft Print To PDF", null)]
    [InlineData(null, null, null)]
    public void ReconhecePelaFilaOuPeloDriver(string? fila, string? driver, string? id)
        => Assert.Equal(id, PerfisImpressora.Reconhecer(fila, driver)?.Id);
}
