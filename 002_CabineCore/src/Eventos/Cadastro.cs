/*
 * Holds the organizer's sign-up form settings, turns them into an ordered list of steps with one
 * screen each, and checks and formats what the guest types. ConfigCadastro turns null assignments
 * into empty defaults, so its fields and list are never null. PerguntasValidas applies one filter
 * that TemCampos, Ativo and Passos all share, so they agree on which questions count. Passos
 * orders the contact fields first, then the valid questions with their positions, then the consent
 * step. The phone helpers all go through DigitosDoCelular and the e-mail check goes through
 * NormalizarEmail, so masking, validating and storing see the same text.
 */
namespace Cabine.Core.Eventos;

/// <summary>Um dado de contato que o convidado pode informar.</summary>
public sealed class CampoCadastro
{
    public bool Ligado { get; set; }
    /// <summary>
    /// Obrigatorio only matters when Ligado is true, because Passos skips any field that is off.
    /// </summary>
    public bool Obrigatorio { get; set; }
}

/// <summary>Uma pergunta do evento (por exemplo: o plano que cada um fez).</summary>
public sealed class PerguntaCadastro
{
    public string Texto { get; set; } = "";
    public TipoPergunta Tipo { get; set; }

    /// <summary>Para múltipla escolha: as respostas, separadas por vírgula.</summary>
    public string Opcoes { get; set; } = "";

    public bool Obrigatoria { get; set; }

    /// <summary>
    /// Options are parsed again on every call, so changes to Opcoes show up at once.
    /// Case-insensitive duplicates and anything past MaximoOpcoes are dropped.
    /// </summary>
    public List<string> ListaOpcoes() => CadastroConvidado.SepararOpcoes(Opcoes);

    /// <summary>
    /// A multiple-choice question needs at least two distinct options after parsing. "Sim, sim"
    /// yields one option and makes the question invalid.
    /// </summary>
    public bool Valida => !string.IsNullOrWhiteSpace(Texto)
        && (Tipo != TipoPergunta.MultiplaEscolha || ListaOpcoes().Count >= 2);
}

/// <summary>
/// O que o organizador escolheu para o formulário, guardado junto com o
/// evento. É ele que decide se há cadastro e o que o convidado preenche.
/// </summary>
public sealed class ConfigCadastro
{
    /// <summary>
    /// Only the first five valid questions reach the form. Invalid ones do not take a slot, because
    /// the filter runs before Take.
    /// </summary>
    public const int MaximoPerguntas = 5;

    /// <summary>
    /// Ligado alone does not show the form: Ativo also needs at least one field that is on or one
    /// valid question.
    /// </summary>
    public bool Ligado { get; set; }
    public MomentoCadastro Momento { get; set; }

    // Os campos padrão vêm ligados: sem isso, ligar o cadastro e salvar
    // sem mexer em mais nada faria o convidado encontrar só as telas das
    // perguntas. Quem quer menos tira só o que quer do roteiro.
    private CampoCadastro _nome = new() { Ligado = true, Obrigatorio = true };
    /// <summary>
    /// Assigning null stores a new field that is off and optional, so readers never have to check
    /// for null.
    /// </summary>
    public CampoCadastro Nome { get => _nome; set => _nome = value ?? new(); }

    /// <summary>
    /// WhatsApp starts on but optional, so a guest can leave it blank unless the organizer changes
    /// that.
    /// </summary>
    private CampoCadastro _whatsApp = new() { Ligado = true };
    /// <summary>WhatsApp, depois do nome (o jeito mais comum de falar de novo com ele).</summary>
    public CampoCadastro WhatsApp { get => _whatsApp; set => _whatsApp = value ?? new(); }

    private CampoCadastro _email = new() { Ligado = true };
    public CampoCadastro Email { get => _email; set => _email = value ?? new(); }

    private List<PerguntaCadastro> _perguntas = [];
    /// <summary>
    /// A null list becomes empty. PerguntasValidas also ignores null entries inside the list.
    /// </summary>
    public List<PerguntaCadastro> Perguntas { get => _perguntas; set => _perguntas = value ?? []; }

    /// <summary>Se o convidado pode pular o formulário.</summary>
    public bool PermitirPular { get; set; } = true;

    /// <summary>Se o formulário termina pedindo o aceite de contato.</summary>
    public bool PedirAceiteContato { get; set; } = true;

    /// <summary>Nome de quem organiza, para o convidado saber a quem os dados foram.</summary>
    public string? Organizador { get; set; }

    /// <summary>Se o evento envia a foto por e-mail.</summary>
    public bool MandarFotoPorEmail { get; set; }

    /// <summary>
    /// Texto do aviso de privacidade do próprio organizador. Vazio, vale o
    /// texto padrão (<see cref="CadastroConvidado.AvisoPadrao"/>).
    /// </summary>
    public string? TextoAviso { get; set; }

    /// <summary>Quer ao menos um campo de texto ou uma pergunta no formulário?</summary>
    public bool TemCampos =>
        Nome.Ligado || WhatsApp.Ligado || Email.Ligado || PerguntasValidas().Count > 0;

    /// <summary>Só faz sentido pedir se houver o que perguntar.</summary>
    public bool Ativo => Ligado && TemCampos;

    /// <summary>Perguntas que o formulário realmente pode usar.</summary>
    public List<PerguntaCadastro> PerguntasValidas() =>
        [.. Perguntas.Where(p => p?.Valida == true).Take(MaximoPerguntas)];
}

/// <summary>Um passo do formulário.</summary>
/// <param name="Tipo">O que este passo pergunta.</param>
/// <param name="Obrigatorio">Se dá para continuar sem responder.</param>
/// <param name="Pergunta">Só para quando é uma pergunta do evento.</param>
/// <param name="IndicePergunta">Posição na lista das perguntas do evento.</param>
public sealed record PassoCadastro(
    TipoPassoCadastro Tipo,
    bool Obrigatorio,
    PerguntaCadastro? Pergunta = null,
    int IndicePergunta = -1);

/// <summary>Uma resposta do formulário, no formato que vai para a planilha.</summary>
public sealed class RespostaCadastro
{
    /// <summary>
    /// The time is stamped when the object is built, in local time.
    /// </summary>
    public DateTime Quando { get; set; } = DateTime.Now;
    public string? Nome { get; set; }
    public string? WhatsApp { get; set; }
    public string? Email { get; set; }

    /// <summary>Sessão em que o cadastro foi feito.</summary>
    public string Sessao { get; set; } = "";

    /// <summary>Uma posição por pergunta do evento, na mesma ordem em que foram feitas.</summary>
    public List<string> Respostas { get; set; } = [];

    /// <summary>O convidado confirmou (com o botão) que aceita ser procurado.</summary>
    public bool AceitouContato { get; set; }

    /// <summary>
    /// O cadastro não tem nenhum dado, nenhuma resposta e nenhum aceite:
    /// não há o que avisar os organizadores.
    /// </summary>
    public bool Vazia =>
        string.IsNullOrWhiteSpace(Nome) && string.IsNullOrWhiteSpace(WhatsApp) &&
        string.IsNullOrWhiteSpace(Email) && Respostas.All(string.IsNullOrWhiteSpace) &&
        !AceitouContato;
}

/// <summary>
/// Como montar e validar o cadastro do convidado, sem depender de nenhuma
/// tela específica.
/// </summary>
public static class CadastroConvidado
{
    /// <summary>O aviso de privacidade padrão.</summary>
    public const string AvisoPadrao =
        "Seus dados ficam só com os organizadores deste evento, para contato " +
        "sobre o evento e as fotos. Para pedir que sejam apagados, fale com a equipe do evento.";

    /// <summary>O que aparece no lugar de nome de organizador quando ele não foi preenchido.</summary>
    public const string OrganizadorPadrao = "quem organiza este evento";

    /// <summary>Uma pergunta de múltipla escolha mostra no máximo isso de respostas.</summary>
    public const int MaximoOpcoes = 8;

    /// <summary>
    /// These limits are not applied by the validators here, except MaximoLetrasEmail, which
    /// EmailValido uses.
    /// </summary>
    public const int MaximoLetrasNome = 80;
    public const int MaximoLetrasEmail = 100;
    public const int MaximoLetrasTexto = 120;
    /// <summary>
    /// Eleven digits are the two-digit area code plus a nine-digit number.
    /// </summary>
    public const int DigitosCelular = 11;

    /// <summary>
    /// Os passos do formulário, na ordem em que aparecem: os campos de
    /// contato e cada uma das perguntas em sequência, cada um a sua tela.
    /// Só entra o que estiver ligado e, nas perguntas, o que estiver
    /// preenchido direito.
    /// </summary>
    public static List<PassoCadastro> Passos(ConfigCadastro config)
    {
        var passos = new List<PassoCadastro>();
        // Contact fields always come in the order name, WhatsApp, e-mail, whichever of them are
        // required.
        if (config.Nome.Ligado) passos.Add(new(TipoPassoCadastro.Nome, config.Nome.Obrigatorio));
        if (config.WhatsApp.Ligado)
            passos.Add(new(TipoPassoCadastro.WhatsApp, config.WhatsApp.Obrigatorio));
        if (config.Email.Ligado) passos.Add(new(TipoPassoCadastro.Email, config.Email.Obrigatorio));

        // IndicePergunta is the position among the valid questions, not in the raw Perguntas list.
        // If the question at index 0 is invalid, the next valid one still gets index 0.
        var perguntas = config.PerguntasValidas();
        for (var i = 0; i < perguntas.Count; i++)
            passos.Add(new(TipoPassoCadastro.Pergunta, perguntas[i].Obrigatoria, perguntas[i], i));

        // O aceite só aparece quando de fato há algo para o convidado autorizar,
        // e sempre depois de tudo o que ele preencheu, na hora de mandar.
        if (passos.Count > 0 && config.PedirAceiteContato)
            passos.Add(new(TipoPassoCadastro.Aceite, false));
        // The list is empty only when no contact field is on and no question is valid, which is
        // exactly when TemCampos is false. The consent step never appears on its own.
        return passos;
    }

    /// <summary>
    /// O texto do aceite, com o nome de quem organiza. Um modelo em branco
    /// usa o padrão do sistema como no resto dos textos.
    /// </summary>
    public static string TextoAceite(ConfigCadastro config, string? modelo) =>
        TextosEvento.Formatar(modelo, TextosEvento.Padrao("CadastroAceite"),
            string.IsNullOrWhiteSpace(config.Organizador) ? OrganizadorPadrao : config.Organizador.Trim());

    /// <summary>O aviso de privacidade da sessão de cadastro.</summary>
    public static string Aviso(ConfigCadastro config) =>
        string.IsNullOrWhiteSpace(config.TextoAviso) ? AvisoPadrao : config.TextoAviso.Trim();

    /// <summary>As opções digitadas, sem repetir e sem passar do limite de botões.</summary>
    public static List<string> SepararOpcoes(string? opcoes) =>
        [.. (opcoes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(MaximoOpcoes)];

    /// <summary>
    /// Only the ASCII digits 0 to 9 are kept, so punctuation, spaces and other Unicode digits
    /// disappear. Null gives an empty string.
    /// </summary>
    public static string SoDigitos(string? texto) =>
        new([.. (texto ?? "").Where(char.IsAsciiDigit)]);

    /// <summary>Os 11 dígitos do celular (DDD + número), como texto.</summary>
    public static string DigitosDoCelular(string? texto)
    {
        // For example, "+55 (11) 98765-4321" yields 13 digits starting with 55 and becomes
        // 11987654321.
        var digitos = SoDigitos(texto);
        // Código do Brasil na frente (55 + 11 dígitos): tira para mostrar só o número.
        if (digitos.Length == 13 && digitos.StartsWith("55", StringComparison.Ordinal))
            digitos = digitos[2..];
        // Longer input is cut to its first 11 digits, so extra typing is dropped rather than
        // rejected. A 12-digit input that starts with 55 keeps the 55 and is then cut.
        return digitos.Length <= DigitosCelular ? digitos : digitos[..DigitosCelular];
    }

    /// <summary>Enquanto o convidado digita: use <c>(11) 98765-4321</c> aos poucos.</summary>
    public static string MascaraCelular(string? texto)
    {
        // The mask is traced as the guest types: "1" gives "(1", "119" gives "(11) 9", "1198765"
        // gives "(11) 98765", and "11987654321" gives "(11) 98765-4321". The hyphen appears only
        // after the fifth digit past the area code.
        var d = DigitosDoCelular(texto);
        if (d.Length == 0) return "";
        if (d.Length <= 2) return "(" + d;
        var resto = d[2..];
        return resto.Length > 5
            ? $"({d[..2]}) {resto[..5]}-{resto[5..]}"
            : "(" + d[..2] + ") " + resto;
    }

    /// <summary>
    /// Celular do Brasil com DDD: 11 dígitos, DDD sem zero e o número
    /// começando com 9.
    /// </summary>
    public static bool CelularValido(string? texto)
    {
        var d = DigitosDoCelular(texto);
        // Neither area-code digit may be zero, and the number must start with 9. "11987654321"
        // passes and "01987654321" fails. Since DigitosDoCelular cuts the digits first, any longer
        // input whose first 11 digits fit also passes.
        return d.Length == DigitosCelular && d[0] != '0' && d[1] != '0' && d[2] == '9';
    }

    /// <summary>O e-mail sem espaços nas pontas e em letra minúscula.</summary>
    public static string NormalizarEmail(string? texto) =>
        (texto ?? "").Trim().ToLowerInvariant();

    /// <summary>Endereço + "@" + domínio com ponto e pelo menos 2 letras no fim.</summary>
    public static bool EmailValido(string? texto)
    {
        // Length and whitespace are checked after trimming and lowercasing. Any inner space, or
        // more than MaximoLetrasEmail characters, rejects the address.
        var e = NormalizarEmail(texto);
        if (e.Length is < 5 or > MaximoLetrasEmail || e.Any(char.IsWhiteSpace)) return false;
        var arroba = e.IndexOf('@');
        // There must be exactly one "@", and it cannot be the first character.
        if (arroba <= 0 || arroba != e.LastIndexOf('@')) return false;
        var dominio = e[(arroba + 1)..];
        var ponto = dominio.LastIndexOf('.');
        return ponto > 0 && dominio.Length - ponto - 1 >= 2 &&
            !dominio.StartsWith('.') && !e.Contains("..", StringComparison.Ordinal) &&
            !e[..arroba].EndsWith('.') && !e.StartsWith('.');
    }

    /// <summary>A letra que o acento vira, ou nulo se os dois não combinam.</summary>
    public static char? ComAcento(char acento, char letra)
    {
        // Each letter in the first string maps to the character at the same index in the second,
        // so the two strings must stay the same length and order. With '~', 'n' gives 'ñ'. An
        // unknown accent gives empty strings and therefore always null.
        var (trocam, surgem) = acento switch
        {
            '´' => ("aeiouAEIOU", "áéíóúÁÉÍÓÚ"),
            '`' => ("aA", "àÀ"),
            '^' => ("aeoAEO", "âêôÂÊÔ"),
            '~' => ("aonAON", "ãõñÃÕÑ"),
            _ => ("", ""),
        };
        var indice = trocam.IndexOf(letra);
        return indice >= 0 ? surgem[indice] : null;
    }

    /// <summary>Se a próxima letra começa uma palavra: texto vazio ou terminado em espaço ou hífen.</summary>
    public static bool ComecaPalavra(string texto) =>
        texto.Length == 0 || texto[^1] == ' ' || texto[^1] == '-';
}
