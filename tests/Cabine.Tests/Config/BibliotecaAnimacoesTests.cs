/*
 * Exercises the animation library: locating a zip or folder of videos, importing the zip into a
 * destination, and choosing videos by leading letter and event type. The first test builds a zip
 * with decoy entries and checks that Localizar, Importar, PorLetra, Sugerir and Inicial agree on
 * the layout that results. A second test denies access to one subfolder, and a third checks how
 * file names collapse to model keys and how disabling models respects a minimum.
 */
using System.IO.Compression;
using Cabine.Core.Config;
using Cabine.Core.Layout;

namespace Cabine.Tests.Config;

public class BibliotecaAnimacoesTests
{
    [Fact]
    public void AchaOZipImportaEEscolheOsVideosPeloTipoDoEvento()
    {
        using var pasta = new PastaTemporaria();
        var zip = pasta["animacoes.zip"];
        using (var pacote = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var nome in new[] { "pacote/Casamento/a (10).mp4", "pacote/Casamento/a (2).mp4", "pacote/Casamento/B-robo dancarino.mp4",
                         "pacote/Casamento/B-robo dancarino deitado.mp4", "pacote/b (1).mp4", "pacote/a (1).mp4",
                         "__MACOSX/pacote/._a (3).mp4", "pacote/leia.txt" })
                pacote.CreateEntry(nome);
        var destino = pasta["Biblioteca"];

        // Before the import, the missing first folder is skipped and the zip is found in the
        // second one, paired with true. After the import, the destination is returned, paired with
        // false.
        Assert.Equal((zip, true), BibliotecaAnimacoes.Localizar(destino, [pasta["nada"], pasta.Caminho]));
        // The zip has loose videos at its root, so it is not in the layout where videos sit only
        // inside type folders.
        Assert.False(BibliotecaAnimacoes.SoPastasDeTipo(zip));
        Assert.Equal(6, BibliotecaAnimacoes.Importar(zip, destino));
        Assert.Equal((destino, false), BibliotecaAnimacoes.Localizar(destino, [pasta.Caminho]));

        // A pasta do tipo vence a raiz; sem ela, a raiz.
        Assert.Equal(["a (2).mp4", "a (10).mp4"],
            BibliotecaAnimacoes.PorLetra(destino, "a", TipoExemplo.Casamento).Select(Path.GetFileName));
        // There is no Aniversario folder, so the root video is used.
        Assert.Equal(["a (1).mp4"], BibliotecaAnimacoes.PorLetra(destino, "a", TipoExemplo.Aniversario).Select(Path.GetFileName));
        // Letter b returns only the plain video. The "deitado" file is not counted as a separate
        // choice; VersaoParaTela returns it when called with true. NomeModelo drops the letter
        // prefix and the extension, and returns the name capitalised and, for this model,
        // accented.
        var balao = Assert.Single(BibliotecaAnimacoes.PorLetra(destino, "b", TipoExemplo.Casamento));
        Assert.Equal("Robô dançarino", BibliotecaAnimacoes.NomeModelo(balao));
        Assert.Equal(Path.Combine(destino, "Casamento", "B-robo dancarino deitado.mp4"), BibliotecaAnimacoes.VersaoParaTela(balao, true));

        var config = new ConfigAnimacoes { Pasta = destino };
        BibliotecaAnimacoes.Sugerir(config);
        // Sugerir stores the root video "a (1)" as the start video and leaves the end video unset.
        Assert.Equal(("a (1).mp4", null), (config.Inicial, config.Fim));
        // For an event type that has its own folder, Inicial uses the first video in that folder.
        // Debutante has no folder, so it gets the configured root file.
        Assert.Equal(Path.Combine(destino, "Casamento", "a (2).mp4"), BibliotecaAnimacoes.Inicial(config, TipoExemplo.Casamento));
        Assert.Equal(Path.Combine(destino, "a (1).mp4"), BibliotecaAnimacoes.Inicial(config, TipoExemplo.Debutante));

        // O formato do serviço: vídeos só dentro de pastas de tipo.
        Directory.CreateDirectory(pasta["servico/15 anos"]);
        File.WriteAllText(pasta["servico/15 anos/b (1).mp4"], "");
        // A folder whose only video sits inside a type folder such as "15 anos" does match the
        // type-folders-only layout.
        Assert.True(BibliotecaAnimacoes.SoPastasDeTipo(pasta["servico"]));
    }

    /// <summary>
    /// Marked as unsupported on Windows because it calls File.SetUnixFileMode.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void UmaSubpastaSemPermissaoNaoParaAProcura()
    {
        // Só quem não é root vê a pasta negada.
        using var pasta = new PastaTemporaria();
        var (negada, boa) = (pasta["procura/negada"], pasta["procura/boa"]);
        Directory.CreateDirectory(negada);
        Directory.CreateDirectory(boa);
        File.WriteAllText(Path.Combine(boa, "a (1).mp4"), "");
        File.WriteAllText(Path.Combine(boa, "b (1).mp4"), "");
        // With every permission removed, a non-root user cannot list "negada", yet the search must
        // still go on and reach "boa".
        File.SetUnixFileMode(negada, UnixFileMode.None);
        // The finally block restores the owner's permissions so that the temporary folder can be
        // deleted on dispose.
        try { Assert.Equal((boa, true), BibliotecaAnimacoes.Localizar(pasta["nada"], [pasta["procura"]])); }
        finally { File.SetUnixFileMode(negada, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
    }

    [Fact]
    public void ChaveJuntaAsLetrasDoMesmoEfeitoEDesligarRespeitaOMinimo()
    {
        // The leading letter, optional digits or "(n)", and a separator are stripped, and the rest
        // is lowercased without its extension. A name like "a(2).mp4", where nothing follows the
        // prefix, keeps its whole stem.
        Assert.All(new[] { "A foto.mp4", "A-Foto.mp4", "A(1)Foto.mp4", "B3-FOTO.mov" },
            v => Assert.Equal("foto", BibliotecaAnimacoes.ChaveModelo(v)));
        Assert.Equal("a(2)", BibliotecaAnimacoes.ChaveModelo("a(2).mp4"));
        Assert.Equal("Balao", BibliotecaAnimacoes.NomeModelo("B-balao.mp4"));

        List<string> videos = ["a-foto.mp4", "b-foto.mp4", "a-balao.mp4", "b-balao.mp4", "a-c.mp4", "a-d.mp4", "a-e.mp4", "a-f.mp4"];
        // Disabling "foto" in any letter case drops both of its videos.
        Assert.Equal(videos[2..], BibliotecaAnimacoes.SemDesligadas(videos, ["FOTO"]));
        // Disabling both models would leave only four videos, below the minimum, so the list comes
        // back untouched.
        Assert.Equal(videos, BibliotecaAnimacoes.SemDesligadas(videos, ["foto", "balao"]));
    }
}
