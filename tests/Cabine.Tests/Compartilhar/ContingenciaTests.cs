/*
 * Covers the fallback used when the cloud is down: when it switches on, which setup step is still
 * missing, the Wi-Fi QR payload that guests scan, and when guests may ask to get their photos by
 * email later instead.
 */
using Cabine.Core.Compartilhar;
using Cabine.Core.Eventos;

namespace Cabine.Tests.Compartilhar;

public class ContingenciaTests
{
    [Fact]
    public void NuvemForaAtivaOPlanoBComOQrDoWifi()
    {
        var config = new ConfigEvento();
        Assert.True(Contingencia.Ativa(config, nuvemAtiva: true, nuvemFora: true));
        Assert.Null(Contingencia.FaltaNoPlanoB("Festa", servidorRodando: true, temRedeLocal: true));
        // The network name is trimmed, and each ';', ':', '\' and ',' in the name or password gets
        // a backslash. An empty password switches the type to nopass and drops the P field.
        Assert.Equal(@"WIFI:T:WPA;S:Casa\;1;P:a\:b\\c\,d;;", Contingencia.ConteudoQrWifi(" Casa;1 ", @"a:b\c,d"));
        Assert.Equal("WIFI:T:nopass;S:Casa;;", Contingencia.ConteudoQrWifi("Casa", ""));
    }

    [Fact]
    public void PlanoBSoValeComEntregaDigitalENuvemFora()
    {
        var config = new ConfigEvento { MostrarQrCode = false };
        // Either digital channel keeps the fallback on. It turns off once QR and email are both
        // hidden, when the cloud is up, or when delivery is print only.
        Assert.True(Contingencia.Ativa(config, true, true));
        config.MostrarBotaoEmail = false;
        Assert.False(Contingencia.Ativa(config, true, true));
        Assert.False(Contingencia.Ativa(new ConfigEvento(), true, nuvemFora: false));
        Assert.False(Contingencia.Ativa(new ConfigEvento { TipoEntrega = TipoEntrega.SoImpressa }, true, true));

        // Later email requests are capped per session at FilaEmails.MaximoPorSessao, and they need
        // the cloud to be enabled.
        Assert.True(Contingencia.ReceberDepoisPorEmail(config, true, true, jaPedidos: 2));
        Assert.False(Contingencia.ReceberDepoisPorEmail(config, true, true, jaPedidos: FilaEmails.MaximoPorSessao));
        Assert.False(Contingencia.ReceberDepoisPorEmail(config, nuvemAtiva: false, true, 0));
    }

    [Fact]
    public void FaltaNoPlanoBVaiDoWifiARedeEAoServidor()
    {
        // The missing steps are reported in order: first the Wi-Fi name, then the local network
        // (quoting the trimmed name), then the photo server.
        Assert.StartsWith("Configure o Wi-Fi", Contingencia.FaltaNoPlanoB(" ", false, false));
        Assert.Contains("\"Festa\"", Contingencia.FaltaNoPlanoB(" Festa ", false, false));
        Assert.StartsWith("O servidor de fotos", Contingencia.FaltaNoPlanoB("Festa", false, true));
    }
}
