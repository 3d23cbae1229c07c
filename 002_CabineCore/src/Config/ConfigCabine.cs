/*
 * Holds this computer's settings as get/set properties that System.Text.Json round-trips, with
 * initialiser defaults that stay when a key is missing from the file. Nested objects cover the
 * lock screen, the animation library, the paper roll and one calibration per printer name.
 * ChaveCamera folds the chosen camera into one string, TipoPadrao derives the equipment type
 * without being saved, and ConfigPapel counts sheets since the last roll change to say how many
 * remain and whether to warn.
 */
namespace Cabine.Core.Config;

/// <summary>
/// Configuração deste computador, gravada em JSON.
/// </summary>
public sealed class ConfigCabine
{
    /// <summary>
    /// Root of the default data location; the default of PastaEventos is built from it.
    /// </summary>
    public const string PastaDadosPadrao = @"C:\CabineFotos";

    /// <summary>
    /// Id do evento em uso (a pasta dele dentro de <see cref="PastaEventos"/>).
    /// <c>null</c> = nada ativo.
    /// </summary>
    public string EventoAtivoId { get; set; }

    /// <summary>
    /// Origem da foto: webcam ou câmera.
    /// </summary>
    public TipoCamera Camera { get; set; }

    /// <summary>Nome da webcam escolhida.</summary>
    public string WebcamNome { get; set; }

    /// <summary>
    /// Identificador técnico da webcam escolhida.
    /// </summary>
    public string WebcamId { get; set; }

    /// <summary>
    /// Resolução pedida à webcam.
    /// </summary>
    public ResolucaoWebcam ResolucaoWebcam { get; set; }

    /// <summary>
    /// Trava o foco e a luz da webcam.
    /// </summary>
    public bool WebcamTravarFocoELuz { get; set; }

    /// <summary>
    /// Frequência da rede elétrica: 60 Hz no Brasil, 50 Hz na Europa.
    /// </summary>
    public int WebcamFrequenciaRede { get; set; } = 60;

    /// <summary>
    /// Mostra a pré-visualização ao vivo na janela da câmera.
    /// </summary>
    public bool MostrarLiveViewNaCamera { get; set; }

    /// <summary>Pasta do SDK da câmera.</summary>
    public string PastaEdsdk { get; set; }

    /// <summary>Chave que identifica a câmera configurada: a pasta do SDK, ou os dados da webcam.</summary>
    public string ChaveCamera() =>
        Camera == TipoCamera.Webcam
            ? $"{WebcamId}|{WebcamNome}|{ResolucaoWebcam}|{WebcamFrequenciaRede}|{WebcamTravarFocoELuz}"
            : PastaEdsdk;

    /// <summary>
    /// Liga o disparo automático.
    /// </summary>
    public bool DisparoAutomatico { get; set; } = true;

    /// <summary>
    /// Usa o live view rápido na janela da câmera.
    /// </summary>
    public bool LiveViewRapido { get; set; } = true;

    /// <summary>Ajustes aplicados à câmera, por nome.</summary>
    public Dictionary<string, uint> AjustesCamera { get; set; } = new();

    /// <summary>Códigos de ISO e obturador aplicados no live view.</summary>
    public uint LiveViewIso { get; set; } = 104;
    public uint LiveViewTv { get; set; } = 96;

    /// <summary>Rotação física da câmera (0, 90, 180 ou 270).</summary>
    public int RotacaoCamera { get; set; }

    /// <summary>Foco automático da câmera.</summary>
    public bool FocoAutomatico { get; set; }

    /// <summary>Aguarda antes de buscar a foto.</summary>
    public bool AtrasarCaptura { get; set; }

    /// <summary>Salva a foto também no cartão da câmera.</summary>
    public bool SalvarTambemNoCartao { get; set; }

    public bool AjusteLiveViewFlash { get; set; }
    /// <summary>ISO e obturador da captura. Null = automático.</summary>
    public uint? FotoIso { get; set; }
    public uint? FotoTv { get; set; }

    /// <summary>Impressora das fotos.</summary>
    public string Impressora { get; set; }

    /// <summary>Monitor do telão.</summary>
    public string Monitor { get; set; }

    /// <summary>Rotação da tela no telão: 0, 90, 180 ou 270 graus no sentido horário.</summary>
    public int RotacaoTela { get; set; }

    /// <summary>Endereço do site.</summary>
    public string EnderecoSite { get; set; }
    public string ChaveNuvem { get; set; }

    /// <summary>E-mail usado para ativar a licença.</summary>
    public string LicencaEmail { get; set; }

    /// <summary>Chave da licença, fornecida no momento da compra.</summary>
    public string LicencaChave { get; set; }

    /// <summary>Token da nuvem que autoriza esta máquina offline.</summary>
    public string LicencaToken { get; set; }

    /// <summary>
    /// Maior data já vista pela licença offline (defesa contra relógio voltado).
    /// </summary>
    public DateTime? LicencaMaiorDataVista { get; set; }

    /// <summary>A máquina só abre com licença válida?</summary>
    public bool ExigirLicenca { get; set; }

    public bool ExigirLicencaNuvem { get; set; }

    /// <summary>Endereço do servidor de licenças.</summary>
    public string ServidorLicencas { get; set; }

    public bool IniciarComWindows { get; set; }

    /// <summary>Sem equipamento padrão, marca este computador como espelho mágico.</summary>
    public bool EspelhoMagico { get; set; }

    /// <summary>Equipamento padrão deste computador; o administrador pode sobrepor por evento.</summary>
    public TipoEquipamento? EquipamentoPadrao { get; set; }
    /// <summary>
    /// Not serialised and derived on each read: an explicit EquipamentoPadrao wins, then the
    /// EspelhoMagico flag, otherwise photo booth.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TipoEquipamento TipoPadrao => EquipamentoPadrao ?? (EspelhoMagico ? TipoEquipamento.EspelhoMagico : TipoEquipamento.CabineDeFotos);

    public string InstalacaoAplicada { get; set; }

    /// <summary>
    /// Endereço/QR apontam para o site.
    /// </summary>
    public bool QrPeloSite { get; set; }

    public bool EnviarFotosEventosAntigos { get; set; }

    /// <summary>
    /// Rede sem fio usada pela câmera.
    /// </summary>
    public string WifiNome { get; set; }
    public string WifiSenha { get; set; }

    /// <summary>Botões finais à esquerda da tela.</summary>
    public bool BotoesFinaisNaEsquerda { get; set; }

    /// <summary>Setas esquerda/direita andam entre os botões.</summary>
    public bool SetasEscolhemBotao { get; set; } = true;

    public Dictionary<string, string> PerfisDnp { get; set; } = new();

    public Dictionary<string, DateTime> CorteTirinhaConfirmado { get; set; } = new();

    /// <summary>Calibração de cada impressora, pelo nome.</summary>
    public Dictionary<string, CalibracaoImpressora> Calibracoes { get; set; } = new();

    /// <summary>
    /// Returns the stored calibration, creating and storing a default one (no offset, 100% scale)
    /// on first request, so this call changes Calibracoes and edits go to the shared instance; a
    /// null printer name throws, as dictionary keys cannot be null.
    /// </summary>
    public CalibracaoImpressora CalibracaoDe(string impressora)
    {
        if (!Calibracoes.TryGetValue(impressora, out var calibracao))
            Calibracoes[impressora] = calibracao = new CalibracaoImpressora();
        return calibracao;
    }

    /// <summary>Pasta dos eventos (uma subpasta por evento).</summary>
    public string PastaEventos { get; set; } = Path.Combine(PastaDadosPadrao, "Eventos");

    /// <summary>
    /// PIN do administrador.
    /// </summary>
    public string Pin { get; set; } = "";

    /// <summary>Tela de bloqueio até a cabine ser liberada.</summary>
    public ConfigBloqueio Bloqueio { get; set; } = new();

    /// <summary>Biblioteca de vídeos da tela inicial.</summary>
    public ConfigAnimacoes Animacoes { get; set; } = new();
    public ConfigPapel Papel { get; set; } = new();

    public bool EnviarRelatorioErros { get; set; } = true;

    /// <summary>Porta do servidor local.</summary>
    public int PortaServidor { get; set; } = 8080;
}

/// <summary>Origem da foto: a webcam, ou a câmera Canon pelo SDK (EDSDK).</summary>
public enum TipoCamera { Webcam, Canon }

/// <summary>Resolução pedida à webcam; entra pelo nome na <see cref="ConfigCabine.ChaveCamera"/>.</summary>
public enum ResolucaoWebcam { Maxima, Hd720, FullHd1080 }

/// <summary>
/// Contagem local do papel da impressora.
/// </summary>
public sealed class ConfigPapel
{
    /// <summary>Folhas por rolo.</summary>
    public int Capacidade { get; set; } = 700;

    /// <summary>
    /// Sheets used since the last RegistrarTroca; Restantes subtracts it from Capacidade.
    /// </summary>
    public int FolhasDesdeTroca { get; set; }

    /// <summary>Aviso aparece quando restar até esta quantidade.</summary>
    public int AvisarQuandoRestar { get; set; } = 40;

    /// <summary>
    /// Local time of the last recorded roll change; null until one is recorded.
    /// </summary>
    public DateTime? TrocadoEm { get; set; }

    /// <summary>
    /// Zera a contagem na troca do rolo.
    /// </summary>
    public void RegistrarTroca()
    {
        FolhasDesdeTroca = 0;
        TrocadoEm = DateTime.Now;
    }

    /// <summary>
    /// Clamped at zero: capacity 700 with 720 sheets counted gives 0, not -20.
    /// </summary>
    public int Restantes => Math.Max(0, Capacidade - FolhasDesdeTroca);

    /// <summary>
    /// Trace: capacity 700 with 660 used leaves 40, within the default 40, so the warning shows; at
    /// 659 used, 41 remain and it does not.
    /// </summary>
    public bool Acabando => Restantes <= AvisarQuandoRestar;
}
