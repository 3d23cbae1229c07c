/*
 * Checks the booth configuration: a JSON save-and-load round trip that keeps camera, calibration
 * and paper counters, and the rules for the camera key, the default equipment type and the paper
 * countdown.
 */
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.Tests.Config;

public class ConfigCabineTests
{
    [Fact]
    public void ConfiguracaoGravadaVoltaComCameraCalibracaoEPapel()
    {
        using var pasta = new PastaTemporaria();
        var config = new ConfigCabine
        {
            Camera = TipoCamera.Webcam, WebcamId = "usb#1", WebcamNome = "C920",
            ResolucaoWebcam = ResolucaoWebcam.FullHd1080, EspelhoMagico = true,
        };
        // CalibracaoDe creates the entry on first use, so this line sets the offset on a new
        // calibration.
        config.CalibracaoDe("DS620").DeslocamentoXmm = 1.5;
        config.Papel.FolhasDesdeTroca = 660;
        ArquivoJson.Salvar(pasta["config.json"], config);

        var lida = ArquivoJson.Carregar(pasta["config.json"], () => new ConfigCabine());
        // For a webcam, the key joins the id, name and resolution with two further values, all
        // separated by "|". The 60 and False here are defaults and were not set above.
        Assert.Equal("usb#1|C920|FullHd1080|60|False", lida.ChaveCamera());
        // When the mirror flag is set and no default equipment is given, Espelho Mágico becomes
        // the default type.
        Assert.Equal(TipoEquipamento.EspelhoMagico, lida.TipoPadrao);
        Assert.Equal(1.5, lida.CalibracaoDe("DS620").DeslocamentoXmm);
        // An unknown printer gets one calibration, created once and kept in Calibracoes, with a
        // default scale of 100.
        Assert.Same(lida.CalibracaoDe("Outra"), lida.CalibracaoDe("Outra"));
        Assert.Equal(100, lida.Calibracoes["Outra"].Escala);
        // The paper count survives the round trip: 660 sheets used out of 700 leaves 40, which
        // already counts as running low.
        Assert.Equal((40, true), (lida.Papel.Restantes, lida.Papel.Acabando));
    }

    [Fact]
    public void CameraEquipamentoEPapelSeguemAsRegras()
    {
        // For a Canon camera, the key is the EDSDK folder, and the webcam fields are ignored.
        Assert.Equal(@"C:\EDSDK", new ConfigCabine { Camera = TipoCamera.Canon, WebcamNome = "x", PastaEdsdk = @"C:\EDSDK" }.ChaveCamera());
        Assert.Equal(TipoEquipamento.CabineDeFotos, new ConfigCabine().TipoPadrao);
        // An explicitly chosen default equipment takes precedence over the mirror flag.
        Assert.Equal(TipoEquipamento.Totem, new ConfigCabine { EquipamentoPadrao = TipoEquipamento.Totem, EspelhoMagico = true }.TipoPadrao);
        Assert.Equal(["Cabine de fotos", "Espelho Mágico", "Totem"], Enum.GetValues<TipoEquipamento>().Select(TiposEquipamento.Nome));

        var papel = new ConfigPapel { FolhasDesdeTroca = 659 };
        // 659 sheets used leaves 41, which is not yet low. 720 used clamps at 0. RegistrarTroca
        // resets the count to the full 700 and records when the change happened.
        Assert.Equal((41, false), (papel.Restantes, papel.Acabando));
        papel.FolhasDesdeTroca = 720;
        Assert.Equal(0, papel.Restantes);
        papel.RegistrarTroca();
        Assert.Equal((700, false), (papel.Restantes, papel.Acabando));
        Assert.NotNull(papel.TrocadoEm);
    }
}
