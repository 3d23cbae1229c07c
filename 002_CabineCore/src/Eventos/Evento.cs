/*
 * Describes an event as JSON-serializable settings: an Evento holds its arts and one ConfigEvento.
 * Each ArteEvento resolves which pose fills each photo slot. From that it derives how many photos
 * a session must take and the layout passed to CalculadorLayout. ConfigEvento stores timings,
 * delivery, image, appearance and text options. Its delivery flags are computed from those
 * settings and are not serialized, and a null Cadastro is replaced with a new one. Properties with
 * initializers keep their defaults when the JSON leaves them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

public sealed class Evento
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    public string? TicksNuvem { get; set; }
    public List<ArteEvento> Artes { get; set; } = [];
    public ConfigEvento Config { get; set; } = new();
    /// <summary>
    /// Only active arts that need at least one photo are included, and FotosPorSessao is 0 when an
    /// art has no slots.
    /// </summary>
    public IEnumerable<ArteEvento> ArtesAtivas => Artes.Where(a => a.Ativa && a.FotosPorSessao > 0);
}

public sealed class ArteEvento
{
    public string Arquivo { get; set; } = "";
    public string Nome { get; set; } = "";
    public bool Ativa { get; set; } = true;
    public List<Retangulo> Buracos { get; set; } = [];
    /// <summary>Em qual pose cada buraco recebe sua foto: Poses[i] para Buracos[i].
    /// Vazio ou com tamanho diferente dos buracos quer dizer um para cada pose, em ordem.</summary>
    public List<int> Poses { get; set; } = [];
    public AjusteFoto Ajuste { get; set; } = new();
    public List<ElementoLayout> Qrs { get; set; } = [];

    public FormatoArte Formato { get; set; }
    public int LarguraArte { get; set; }
    public int AlturaArte { get; set; }
    public string? Projeto { get; set; }
    /// <summary>Pose de cada buraco em ordem: Poses.Count == Buracos.Count e toda
    /// pose >= 1; qualquer outro jeito (vazio, tamanho diferente, pose 0) cai na
    /// ordem um a um.</summary>
    public IReadOnlyList<int> PosesDosBuracos()
        => Poses.Count == Buracos.Count && Poses.All(p => p >= 1)
            ? Poses
            : Enumerable.Range(1, Buracos.Count).ToList();
    /// <summary>
    /// Passes the art's size, slots, format and QR elements to CalculadorLayout.Calcular together
    /// with the resolved poses. A malformed Poses list therefore arrives already replaced by the
    /// one-to-one order.
    /// </summary>
    public LayoutFolha CalcularLayout()
        => CalculadorLayout.Calcular(LarguraArte, AlturaArte, Buracos, Formato, Qrs, PosesDosBuracos());
    /// <summary>Fotos que a sessão tem de entregar para preencher a arte: a maior
    /// pose entre os buracos.</summary>
    public int FotosPorSessao => Buracos.Count == 0 ? 0 : PosesDosBuracos().Max();
}

public sealed class ConfigEvento
{
    public TipoEquipamento? Equipamento { get; set; }

    public int SegundosAntesPrimeiraFoto { get; set; } = 10;
    public int SegundosAntesDemaisFotos { get; set; } = 5;
    /// <summary>Segundos de cada pose: índice 0 é a pose 1, índice 1 a pose 2...
    /// O que faltar cai no padrão do evento (<see cref="SegundosAntesPrimeiraFoto"/> /
    /// <see cref="SegundosAntesDemaisFotos"/> pela posição).</summary>
    public List<int> SegundosPorPose { get; set; } = [];
    /// <summary>Segundos que cada pose gasta antes do disparo: o da lista (índice = pose
    /// - 1) ou o padrão do evento, 1 a 60.</summary>
    public int SegundosDaPose(int pose)
    {
        // A pose outside the list and a list entry of 0 or less both count as not set. With
        // SegundosPorPose [3, 0] and the defaults 10 and 5: pose 1 gives 3, and poses 2 and 3 give
        // 5. A listed 90 is clamped to 60, and pose 0 uses the later-pose default.
        int pedido = pose >= 1 && pose <= SegundosPorPose.Count ? SegundosPorPose[pose - 1] : 0;
        return Math.Clamp(pedido > 0 ? pedido
            : pose == 1 ? SegundosAntesPrimeiraFoto : SegundosAntesDemaisFotos, 1, 60);
    }
    public string? CorContagem { get; set; }
    public string? PastaVideosContagem { get; set; }
    public bool AnimacoesNoEspelho { get; set; } = true;
    public List<string> AnimacoesDesligadas { get; set; } = [];
    public bool LiveViewNaArte { get; set; } = true;
    public bool LiveViewNaTelaInicial { get; set; }
    public int SegundosQrCode { get; set; } = 30;
    public int SegundosRevisao { get; set; } = 6;
    public int SegundosTelaFinal { get; set; } = 30;
    public int SegundosInatividade { get; set; } = 45;
    public int AntecipacaoDisparoMs { get; set; } = 800;
    public bool EspelharTela { get; set; } = true;
    public bool EspelharFoto { get; set; } = true;
    public bool TelaBrancaNoDisparo { get; set; } = true;
    public bool MostrarMiniaturas { get; set; } = true;
    public bool OcultarBotaoCancelar { get; set; }
    public bool MostrarBotaoRepetir { get; set; } = true;
    public bool MostrarBotaoImprimir { get; set; } = true;
    public bool ImprimirAutomaticamente { get; set; }
    public int MaxImpressoesEvento { get; set; }

    /// <summary>
    /// The flags below are computed from TipoEntrega and the button and auto-print settings, and
    /// are left out of JSON. Any value other than SoImpressa counts as digital and any value other
    /// than SoDigital counts as printed, so any other value turns on both kinds of delivery.
    /// </summary>
    public TipoEntrega TipoEntrega { get; set; }
    [JsonIgnore]
    public bool EntregaDigital => TipoEntrega != TipoEntrega.SoImpressa;
    [JsonIgnore]
    public bool EntregaImpressa => TipoEntrega != TipoEntrega.SoDigital;
    [JsonIgnore]
    public bool BotaoImprimirLigado => EntregaImpressa && MostrarBotaoImprimir;
    [JsonIgnore]
    public bool ImprimeSozinho => EntregaImpressa && ImprimirAutomaticamente;
    /// <summary>
    /// True when printing can happen at all, either from the button or automatically.
    /// </summary>
    [JsonIgnore]
    public bool UsaImpressao => BotaoImprimirLigado || ImprimeSozinho;
    [JsonIgnore]
    public bool QrLigado => EntregaDigital && MostrarQrCode;
    [JsonIgnore]
    public bool EmailLigado => EntregaDigital && MostrarBotaoEmail;
    /// <summary>
    /// E-mail delivery from the registration needs digital delivery, registration on, its e-mail
    /// field on and MandarFotoPorEmail set.
    /// </summary>
    [JsonIgnore]
    public bool EmailDoCadastroLigado
        => EntregaDigital && Cadastro.Ativo && Cadastro.Email.Ligado && Cadastro.MandarFotoPorEmail;

    public string? SenhaGaleria { get; set; }
    public FiltroFoto? Filtro { get; set; }
    public List<string> FundosFoto { get; set; } = [];
    public ModoFundo Fundo { get; set; }
    public string? ImagemFundoFoto { get; set; }
    public CorTelaVerde CorTelaVerde { get; set; }
    public string? CorTelaVerdeEscolhida { get; set; }
    public bool TelaVerdeComIa { get; set; }
    public int SensibilidadeTelaVerde { get; set; } = 50;
    public int SuavidadeTelaVerde { get; set; } = 50;
    public bool TirarReflexoVerde { get; set; } = true;
    public bool PeleSuave { get; set; }
    public EfeitoArtistico Efeito { get; set; }
    public TipoExemplo TipoExemplo { get; set; }
    public string? PastaFotosExemplo { get; set; }

    public string? ImagemFundo { get; set; }
    public string? ImagemFundoEmPe { get; set; }
    public string? LogoEvento { get; set; }
    public PosicaoLogo PosicaoLogo { get; set; }
    public LinkMarcaCliente? LinkMarca { get; set; }
    public TamanhoLogo TamanhoLogo { get; set; } = TamanhoLogo.Medio;
    public bool SemMarcaIxtaLia { get; set; } = false;

    public string? ImagemFundoTelas { get; set; }
    public string? ImagemFundoTelasEmPe { get; set; }
    public string? ImagemSorria { get; set; }
    public string? CorTexto { get; set; }
    public string CorFundo { get; set; } = "#FF1B2350";
    public string CorDestaque { get; set; } = "#FF29B2A0";
    public string? FonteTitulos { get; set; }
    public string? ArquivoFonteTitulos { get; set; }

    public bool EnfeitarComEmojis { get; set; }
    /// <summary>Emojis que aparecem na tela de enfeitar.</summary>
    public string Emojis { get; set; } = Cabine.Core.Layout.Emojis.Padrao;

    /// <summary>Segundos que o convidado tem para enfeitar.</summary>
    public int SegundosEnfeitar { get; set; } = 60;

    /// <summary>
    /// Cópias que o botão Imprimir sai de partida, até <see cref="MaxCopiasPorSessao"/>.
    /// </summary>
    public int CopiasPadrao { get; set; } = 1;
    public int MaxCopiasPorSessao { get; set; } = 3;

    public bool MostrarQrCode { get; set; } = true;
    public bool GaleriaOnline { get; set; } = true;
    public bool MostrarBotaoEmail { get; set; } = true;

    /// <summary>
    /// The backing field lets the setter replace null, such as a JSON null, with a new
    /// ConfigCadastro, so the getter never returns null.
    /// </summary>
    private ConfigCadastro _cadastro = new();
    /// <summary>Cadastro do convidado; nulo vira um cadastro novo.</summary>
    public ConfigCadastro Cadastro
    {
        get => _cadastro;
        set => _cadastro = value ?? new ConfigCadastro();
    }

    public bool PedirTermoImagem { get; set; } = false;
    /// <summary>O termo que a cabine mostra antes da foto; vazio é o padrão da
    /// casa (<see cref="TermoImagem.Padrao"/>).</summary>
    public string? TextoTermoImagem { get; set; }

    /// <summary>
    /// A new TextosEvento starts with every built-in text already filled in.
    /// </summary>
    public TextosEvento Textos { get; set; } = new();
}
