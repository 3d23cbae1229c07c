/*
 * Works out where an event's logo goes on a screen in logical points, gives readable names for the
 * logo options, copies one event's look onto another, and lists the image and font files an event
 * points to. RetanguloLogo combines the margin constants with the chosen size and position and
 * returns a Caixa, which callers can test against other boxes with Sobrepoe. Copiar writes
 * straight into the target event and leaves its own identity fields alone. The two background
 * pickers fall back to the landscape image whenever the portrait one is blank.
 */
namespace Cabine.Core.Eventos;

/// <summary>Retângulo em pontos lógicos (independente do tamanho real da tela).</summary>
public readonly record struct Caixa(double X, double Y, double Largura, double Altura)
{
    /// <summary>
    /// The right and bottom edges are derived from the fields. A default Caixa has zero size, so
    /// Sobrepoe treats it as overlapping nothing, and that is what RetanguloLogo returns when there
    /// is no logo.
    /// </summary>
    public double Direita => X + Largura;
    public double Baixo => Y + Altura;

    /// <summary>Se duas caixas se sobrepõem, com uma folga para mais.</summary>
    public bool Sobrepoe(Caixa outra, double folga = 12) =>
        Largura > 0 && Altura > 0 &&
        outra.Largura > 0 && outra.Altura > 0 &&
        X - folga < outra.Direita && outra.X < Direita + folga &&
        Y - folga < outra.Baixo && outra.Y < Baixo + folga;
}

/// <summary>
/// Regras de onde cada coisa da tela aparece, sem depender de janela
/// nenhuma. O desenho das telas pergunta aqui em vez de cada uma ter
/// a sua própria conta.
/// </summary>
public static class AparenciaTelas
{
    /// <summary>Margem de segurança no topo das telas.</summary>
    public const double MargemTopo = 40;

    /// <summary>Margem de segurança nas laterais das telas.</summary>
    public const double MargemEsquerda = 170;

    /// <summary>
    /// Only CantoDireito uses this margin. The centred and corner widths are bounded by
    /// MargemEsquerda instead.
    /// </summary>
    public const double MargemDireita = 60;

    /// <summary>
    /// Any value other than the three listed positions, Nenhuma included, shows the "do not show"
    /// label.
    /// </summary>
    public static string Nome(PosicaoLogo posicao) => posicao switch
    {
        PosicaoLogo.TopoCentro => "No topo, ao centro",
        PosicaoLogo.CantoEsquerdo => "Canto superior esquerdo",
        PosicaoLogo.CantoDireito => "Canto superior direito",
        _ => "Não mostrar",
    };

    /// <summary>
    /// Unknown sizes fall into the middle label, which matches the medium branch of RetanguloLogo.
    /// </summary>
    public static string Nome(TamanhoLogo tamanho) => tamanho switch
    {
        TamanhoLogo.Pequeno => "Pequeno",
        TamanhoLogo.Grande => "Grande",
        _ => "Médio",
    };

    /// <summary>
    /// proporcao is the logo's width over its height. The box uses the same units as the screen
    /// sizes, and its top is always MargemTopo.
    /// </summary>
    public static Caixa RetanguloLogo(
        double larguraTela, double alturaTela, double proporcao,
        PosicaoLogo posicao, TamanhoLogo tamanho)
    {
        // A zero-size box means no logo. This covers the hidden position and a screen that has no
        // size.
        if (posicao == PosicaoLogo.Nenhuma || larguraTela <= 0 || alturaTela <= 0)
            return default;
        // A NaN ratio, or one outside 0.05 to 20 (zero included), is treated as a square logo, so
        // the division below stays finite.
        if (double.IsNaN(proporcao) || proporcao < 0.05 || proporcao > 20)
            proporcao = 1;

        var menorLado = Math.Min(larguraTela, alturaTela);
        // teto caps the height as a share of the screen's shorter side, and fracao caps the width
        // as a share of its full width.
        var (teto, fracao) = tamanho switch
        {
            TamanhoLogo.Pequeno => (0.10, 0.24),
            TamanhoLogo.Grande => (0.24, 0.50),
            _ => (0.16, 0.36),
        };
        var maximoAltura = menorLado * teto;
        // Example for a 1920x1080 screen at medium size. The height cap is 1080*0.16 = 172.8. At
        // TopoCentro the width is min(691.2, 1920-340) = 691.2, and in a corner it is min(691.2,
        // 960-170-20) = 691.2.
        var maximoLargura = posicao == PosicaoLogo.TopoCentro
            ? Math.Min(larguraTela * fracao, larguraTela - 2 * MargemEsquerda)
            : Math.Min(larguraTela * fracao, larguraTela / 2 - MargemEsquerda - 20);
        // On narrow screens the margin terms can go negative. This floor keeps the width at no
        // less than 40 points.
        maximoLargura = Math.Max(MargemTopo, maximoLargura);

        // A largura manda quando a marca é fina; a altura quando é alta.
        var largura = maximoLargura;
        // A 3:1 logo in the example gives a height of 691.2/3 = 230.4, which is above 172.8. The
        // height is clamped to 172.8 and the width shrinks to 518.4, so the ratio is kept.
        var altura = largura / proporcao;
        if (altura > maximoAltura)
        {
            altura = maximoAltura;
            largura = altura * proporcao;
        }

        // CantoDireito puts the right edge MargemDireita in from the screen edge. For 1920 wide
        // and a logo 518.4 wide, that gives X = 1920-60-518.4 = 1341.6.
        var esquerda = posicao switch
        {
            PosicaoLogo.CantoEsquerdo => MargemEsquerda,
            PosicaoLogo.CantoDireito => larguraTela - MargemDireita - largura,
            _ => (larguraTela - largura) / 2,
        };

        // A box wider than the screen would get a negative X. The clamp pins it to the left edge,
        // though it can still run past the right edge.
        return new Caixa(Math.Max(0, esquerda), MargemTopo, largura, altura);
    }

    /// <summary>
    /// Copia a aparência de um evento para outro, sem mexer no que é
    /// dele (nome, texto de envio, chave, projeto, código). É o que
    /// deixa caprichar no visual num evento de teste e aproveitar
    /// depois no de verdade.
    /// </summary>
    public static void Copiar(ConfigEvento de, ConfigEvento para)
    {
        para.CorFundo = de.CorFundo;
        para.CorDestaque = de.CorDestaque;
        para.CorTexto = de.CorTexto;
        para.FonteTitulos = de.FonteTitulos;
        para.ArquivoFonteTitulos = de.ArquivoFonteTitulos;
        para.ImagemFundo = de.ImagemFundo;
        para.ImagemFundoTelas = de.ImagemFundoTelas;

        para.ImagemFundoEmPe = de.ImagemFundoEmPe;
        para.ImagemFundoTelasEmPe = de.ImagemFundoTelasEmPe;
        para.ImagemSorria = de.ImagemSorria;
        para.CorContagem = de.CorContagem;
        para.SemMarcaIxtaLia = de.SemMarcaIxtaLia;
        para.LogoEvento = de.LogoEvento;
        para.PosicaoLogo = de.PosicaoLogo;
        para.TamanhoLogo = de.TamanhoLogo;
        para.TextoTermoImagem = de.TextoTermoImagem;
        // From Cadastro only the privacy notice is copied. The target keeps all its other form
        // settings.
        para.Cadastro.TextoAviso = de.Cadastro.TextoAviso;

        // A missing Textos on the target is created first, so SetValue has an object to write
        // into.
        para.Textos ??= new TextosEvento();
        // Every writable string property of TextosEvento is copied by reflection, so texts added
        // to that class later are carried over without changing this method. When the source has
        // no Textos, a fresh instance supplies the values, and the target gets whatever a new
        // TextosEvento holds.
        foreach (var campo in typeof(TextosEvento).GetProperties())
        {
            if (campo.PropertyType != typeof(string) || !campo.CanWrite) continue;
            campo.SetValue(para.Textos, campo.GetValue(de.Textos ?? new TextosEvento()));
        }
    }

    /// <summary>
    /// Os arquivos de imagem que o evento usa, para empacotar junto com
    /// ele. Sem os arquivos, importar um evento traria os textos e as
    /// cores, mas os fundos e a logo ficariam apontando para caminhos
    /// que não existem no outro computador.
    /// </summary>
    public static IEnumerable<string> ArquivosUsados(ConfigEvento config) =>
        new[]
        {
            config.ImagemFundo, config.ImagemFundoTelas,
            config.ImagemFundoEmPe, config.ImagemFundoTelasEmPe,
            config.LogoEvento, config.ArquivoFonteTitulos, config.ImagemSorria,
            config.ImagemFundoFoto,
        }
        .Concat((config.FundosFoto ?? [])
            .Where(f => !Efeitos.BibliotecaFundos.EhPronto(f)))
        .Where(a => !string.IsNullOrWhiteSpace(a))
        .Select(a => a!);

    /// <summary>
    /// Qual imagem de fundo mostrar, dependendo da posição da tela:
    /// com a tela em pé, use o cartaz em pé quando houver um.
    /// </summary>
    public static string? FundoInicio(ConfigEvento config, bool emPe) =>
        emPe && !string.IsNullOrWhiteSpace(config.ImagemFundoEmPe)
            ? config.ImagemFundoEmPe
            : config.ImagemFundo;

    /// <summary>
    /// This follows the same rule as FundoInicio, for the other screens. A blank portrait image
    /// falls back to the landscape one, which may itself be null.
    /// </summary>
    public static string? FundoTelas(ConfigEvento config, bool emPe) =>
        emPe && !string.IsNullOrWhiteSpace(config.ImagemFundoTelasEmPe)
            ? config.ImagemFundoTelasEmPe
            : config.ImagemFundoTelas;
}
