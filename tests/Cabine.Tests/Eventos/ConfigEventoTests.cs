/*
 * Checks how an event's configuration derives its values. It covers which arts are active and how
 * a strip is laid out on the print sheet, how pose lists and countdown seconds fall back to
 * defaults, and which delivery channels each delivery type turns on. It also covers how texts are
 * normalized and formatted, and where the logo box lands on the screen. Most cases build
 * ConfigEvento, ArteEvento or Evento in memory; one saves and reloads an event through
 * RepositorioEventos in a temporary folder to see texts corrected on load.
 */
using Cabine.Core.Eventos;
using Cabine.Core.Layout;

namespace Cabine.Tests.Eventos;

public class ConfigEventoTests
{
    /// <summary>
    /// Three holes stacked inside a 300x900 strip, shared by the strip tests; the third hole is
    /// shorter (160) than the first two.
    /// </summary>
    private static readonly List<Retangulo> TresBuracos = [new(20, 20, 260, 180), new(20, 220, 260, 180), new(20, 420, 260, 160)];

    [Fact]
    public void ArteAtivaMontaAFolhaComAsPosesDosBuracos()
    {
        var tirinha = new ArteEvento { Formato = FormatoArte.Tirinha, LarguraArte = 300, AlturaArte = 900, Buracos = TresBuracos, Poses = [1, 1, 2] };
        // The inactive art and the art left at its defaults with no holes are both left out of
        // ArtesAtivas.
        var evento = new Evento { Artes = [tirinha, new ArteEvento { Ativa = false, Buracos = TresBuracos }, new ArteEvento()] };

        Assert.Same(tirinha, Assert.Single(evento.ArtesAtivas));
        var layout = tirinha.CalcularLayout();
        // Poses [1,1,2] name two distinct photos, so a session takes two shots even though the
        // strip has three holes.
        Assert.Equal((2, 2), (tirinha.FotosPorSessao, layout.FotosPorSessao));
        // Six entries: the three-hole strip is placed twice on the sheet, and each copy repeats
        // the pose order.
        Assert.Equal([1, 1, 2, 1, 1, 2], layout.Fotos.Select(f => f.NumeroFoto));
        // Entry 3 is the first hole of the second copy: (20,20,260,180) scaled by 2 gives
        // (40,40,520,360), and the copy sits one scaled strip width (300×2 = 600) to the right, so
        // X = 640.
        Assert.Equal(new Retangulo(640, 40, 520, 360), layout.Fotos[3].Area);
    }

    [Theory]
    [InlineData(new int[0])]
    [InlineData(new[] { 1, 0, 2 })]
    [InlineData(new[] { 2, 1 })]
    public void PosesMalFormadasViramUmaFotoPorBuraco(int[] poses)
    {
        // Each bad list falls back to one pose per hole: an empty list, a list with a zero pose,
        // and a list with two entries for three holes that does not start at 1.
        var arte = new ArteEvento { Formato = FormatoArte.Tirinha, LarguraArte = 300, AlturaArte = 900, Buracos = TresBuracos, Poses = [.. poses] };
        Assert.Equal([1, 2, 3], arte.PosesDosBuracos());
        Assert.Equal([1, 2, 3, 1, 2, 3], arte.CalcularLayout().Fotos.Select(f => f.NumeroFoto));
    }

    [Fact]
    public void SegundosDaPoseUsamALista_OPadraoNoQueFalta_De1A60()
    {
        var config = new ConfigEvento { SegundosPorPose = [3, 0, 90] };
        // Pose 1 reads 3 from the list; pose 2's 0 and poses 4 and 0, which fall outside the list,
        // use the later-photo default of 5; pose 3's 90 is clamped to 60.
        Assert.Equal([3, 5, 60, 5, 5], new[] { 1, 2, 3, 4, 0 }.Select(config.SegundosDaPose));
        // A fresh config gives 10 seconds for the first pose, and a later-photo default of 0 is
        // raised to the minimum of 1.
        Assert.Equal((10, 1), (new ConfigEvento().SegundosDaPose(1), new ConfigEvento { SegundosAntesDemaisFotos = 0 }.SegundosDaPose(2)));
    }

    [Theory]
    [InlineData(TipoEntrega.DigitalEImpressa, true, true)]
    [InlineData(TipoEntrega.SoDigital, true, false)]
    [InlineData(TipoEntrega.SoImpressa, false, true)]
    public void OTipoDeEntregaLigaOsCanais(TipoEntrega tipo, bool digital, bool impressa)
    {
        var config = new ConfigEvento { TipoEntrega = tipo, ImprimirAutomaticamente = true, Cadastro = new ConfigCadastro { Ligado = true, MandarFotoPorEmail = true } };
        // A digital type turns on the QR code, e-mail and e-mail from the sign-up form together; a
        // printing type turns on the print button and automatic printing.
        Assert.Equal((digital, digital, digital), (config.QrLigado, config.EmailLigado, config.EmailDoCadastroLigado));
        Assert.Equal((impressa, impressa, impressa), (config.BotaoImprimirLigado, config.ImprimeSozinho, config.UsaImpressao));
        // With both print switches off, UsaImpressao is false even for a type that prints.
        config.MostrarBotaoImprimir = config.ImprimirAutomaticamente = false;
        Assert.False(config.UsaImpressao);
    }

    [Fact]
    public void TiposDeEntregaTemCadaUmNomeDicaIconeECodigoProprios()
    {
        Assert.Equal(Enum.GetValues<TipoEntrega>(), TiposEntrega.Todos.Order());
        Assert.Equal(["digital", "digital_impressa", "impressa"], TiposEntrega.Todos.Select(TiposEntrega.Codigo));
        // Name, hint and icon must each be unique across the three types.
        foreach (Func<TipoEntrega, string> rotulo in new Func<TipoEntrega, string>[] { TiposEntrega.Nome, TiposEntrega.Dica, TiposEntrega.Icone })
            Assert.Equal(3, TiposEntrega.Todos.Select(rotulo).Distinct().Count());
    }

    [Fact]
    public void TextosVaziosOuDoPadraoAntigoVoltamAoPadraoAoCarregarOEvento()
    {
        using var pasta = new PastaTemporaria();
        var repositorio = new RepositorioEventos(pasta.Caminho);
        var evento = new Evento { Id = "textos" };
        evento.Config.Textos.Sorria = " ";
        // This exact wording is treated as a default and is swapped for the current default text
        // on load, while the custom Obrigado survives.
        evento.Config.Textos.EmailPronto = "Pronto! Você vai receber a foto em instantes.";
        evento.Config.Textos.Obrigado = "Valeu!";
        repositorio.Salvar(evento);

        var textos = repositorio.Carregar("textos")!.Config.Textos;
        Assert.Equal(("Sorria!", "Pronto! O link da foto vai chegar no seu e-mail.", "Valeu!"), (textos.Sorria, textos.EmailPronto, textos.Obrigado));
        // Zero means loading already filled every blank text, leaving PreencherVazios nothing to
        // do.
        Assert.Equal(0, textos.PreencherVazios());
    }

    [Fact]
    public void FormatarCaiNoPadraoQuandoOModeloQuebraETermoUsaOPadraoQuandoVazio()
    {
        var textos = new TextosEvento { FotoDeTotal = "Foto {0}/{1}" };
        Assert.Equal("Foto 2/3", textos.FotoDeTotalFormatado(2, 3));
        // Index {2} cannot be filled from two arguments, so the default template "Foto {0} de {1}"
        // is used instead.
        textos.FotoDeTotal = "Foto {2}";
        Assert.Equal("Foto 2 de 3", textos.FotoDeTotalFormatado(2, 3));
        // When both the template and the default are broken, the default comes back unformatted.
        Assert.Equal("padrão {9}", TextosEvento.Formatar("x {", "padrão {9}", 1));

        Assert.Equal(TermoImagem.Padrao, TermoImagem.Texto(new ConfigEvento { TextoTermoImagem = " " }));
        // A custom terms text is trimmed of surrounding spaces and newlines; a blank one yields
        // TermoImagem.Padrao.
        Assert.Equal("Meu termo", TermoImagem.Texto(new ConfigEvento { TextoTermoImagem = " Meu termo\n" }));
    }

    [Theory]
    [InlineData(3.0, PosicaoLogo.TopoCentro, TamanhoLogo.Medio, 700.8, 518.4, 172.8)]
    [InlineData(3.0, PosicaoLogo.CantoDireito, TamanhoLogo.Medio, 1341.6, 518.4, 172.8)]
    [InlineData(1.0, PosicaoLogo.CantoEsquerdo, TamanhoLogo.Pequeno, 170, 108, 108)]
    [InlineData(10.0, PosicaoLogo.TopoCentro, TamanhoLogo.Grande, 480, 960, 96)]
    [InlineData(0.0, PosicaoLogo.CantoDireito, TamanhoLogo.Grande, 1600.8, 259.2, 259.2)]
    public void CaixaDoLogoPelaPosicaoETamanho(double proporcao, PosicaoLogo posicao, TamanhoLogo tamanho, double x, double largura, double altura)
    {
        // Proporcao is width over height: 518.4/3 = 172.8 and 960/10 = 96, while 0 gives a square
        // box. Centred X is (1920−518.4)/2 = 700.8, and the right corner leaves 60 px, so
        // 1920−518.4−60 = 1341.6. In every row Y equals MargemTopo.
        var caixa = AparenciaTelas.RetanguloLogo(1920, 1080, proporcao, posicao, tamanho);
        Assert.Equal((x, AparenciaTelas.MargemTopo, largura, altura), (Math.Round(caixa.X, 3), caixa.Y, Math.Round(caixa.Largura, 3), Math.Round(caixa.Altura, 3)));
    }

    [Fact]
    public void LogoEmTelaEstreitaOuEscondidoESobreposicaoComFolga()
    {
        // On a 300x600 screen the medium logo shrinks to 40x40, and the right-corner rule still
        // holds: 300−40−60 = 200.
        Assert.Equal(new Caixa(200, 40, 40, 40), AparenciaTelas.RetanguloLogo(300, 600, 1, PosicaoLogo.CantoDireito, TamanhoLogo.Medio));
        // PosicaoLogo.Nenhuma yields the default box, meaning no logo.
        Assert.Equal(default, AparenciaTelas.RetanguloLogo(1920, 1080, 1, PosicaoLogo.Nenhuma, TamanhoLogo.Grande));

        var logo = new Caixa(700, 40, 500, 170);
        // The logo ends at Y 210. A box starting 10 px below still counts as overlapping, one
        // starting 13 px below does not, and an empty default box never overlaps.
        Assert.True(logo.Sobrepoe(new Caixa(700, 220, 100, 50)));
        Assert.False(logo.Sobrepoe(new Caixa(700, 223, 100, 50)));
        Assert.False(logo.Sobrepoe(default));
    }

    [Fact]
    public void ArquivosUsadosEFundosPelaOrientacaoDaTela()
    {
        var config = new ConfigEvento
        {
            ImagemFundo = "deitado.png", ImagemFundoEmPe = "empe.png", ImagemFundoTelas = "telas.png", ImagemFundoTelasEmPe = " ",
            LogoEvento = "logo.png", FundosFoto = ["pb:PRAIA", "meu.jpg"],
        };
        // Blank names are skipped, and the pb: entry in FundosFoto is not listed as a file; only
        // meu.jpg is.
        Assert.Equal(["deitado.png", "telas.png", "empe.png", "logo.png", "meu.jpg"], AparenciaTelas.ArquivosUsados(config));
        // True picks the portrait start background; false picks the landscape one.
        Assert.Equal(("empe.png", "deitado.png"), (AparenciaTelas.FundoInicio(config, true), AparenciaTelas.FundoInicio(config, false)));
        // The portrait screens background is blank, so the landscape screens image is used.
        Assert.Equal("telas.png", AparenciaTelas.FundoTelas(config, true));
    }
}
