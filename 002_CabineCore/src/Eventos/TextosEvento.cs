/*
 * Holds every on-screen text as a string property initialized with its default, so one new
 * instance kept in Padroes serves as the table of defaults. Padrao reads one default by property
 * name through reflection. PreencherVazios uses reflection to restore blank or outdated values
 * across all writable string properties. Formatar fills texts that have placeholders and falls
 * back to the default when an edited template can't be formatted.
 */
using System.Reflection;

namespace Cabine.Core.Eventos;

/// Textos que aparecem na tela da cabine. Cada campo começa com o texto
/// padrão; campo vazio volta para o padrão em <see cref="PreencherVazios"/>.
public sealed class TextosEvento
{
    /// <summary>
    /// Nothing here modifies this instance, so its initial values are the reference defaults for
    /// Padrao, PreencherVazios and FotoDeTotalFormatado.
    /// </summary>
    private static readonly TextosEvento Padroes = new();
    // Padrões antigos: um campo que ainda guarda um deles, tal e qual, recebe
    // o padrão atual.
    private static readonly Dictionary<string, string> PadroesAntigos = new()
    {
        ["EmailPronto"] = "Pronto! Você vai receber a foto em instantes."
    };
    /// <summary>Contagem "Foto {0} de {1}" com o modelo do evento ou, se ele
    /// falhar, com o padrão.</summary>
    public string FotoDeTotalFormatado(int numero, int total)
        => Formatar(FotoDeTotal, Padroes.FotoDeTotal, numero, total);

    /// <summary>
    /// A blank template goes straight to the default. With values 2 and 3, the template Foto
    /// {0}/{1} gives Foto 2/3. A template using {2} throws FormatException, and the default then
    /// gives Foto 2 de 3. If the default also fails, it is returned unformatted. Numbers are
    /// formatted with the current culture.
    /// </summary>
    public static string Formatar(string? modelo, string padrao, params object[] valores)
    {
        if (!string.IsNullOrWhiteSpace(modelo))
            try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, modelo, valores); }
            catch (FormatException) { /* modelo quebrado: cai no padrão */ }
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, padrao, valores); }
        catch (FormatException) { return padrao; }
    }

    /// <summary>
    /// Looks up a public property by its exact name. An unknown name or a property that isn't a
    /// string yields an empty string.
    /// </summary>
    public static string Padrao(string propriedade)
        => typeof(TextosEvento).GetProperty(propriedade)?.GetValue(Padroes) as string ?? "";

    /// <summary>Campos vazios recebem o texto padrão; retorna quantos.</summary>
    public int PreencherVazios()
    {
        int completados = 0;
        foreach (var campo in typeof(TextosEvento).GetProperties())
        {
            // Only public string properties with a setter are touched.
            if (campo.PropertyType != typeof(string) || !campo.CanWrite) continue;
            var atual = campo.GetValue(this) as string;
            string texto;
            // Texto igual a um padrão antigo também recebe o padrão atual.
            if (string.IsNullOrWhiteSpace(atual)
                || PadroesAntigos.TryGetValue(campo.Name, out texto!)
                   && string.Equals(atual.Trim(), texto, StringComparison.Ordinal))
            {
                // The condition reads as: blank, OR (an old default is listed AND the trimmed
                // value matches it case-sensitively). For example, EmailPronto still holding the
                // old sentence gets the current default and is counted.
                campo.SetValue(this, campo.GetValue(Padroes));
                completados++;
            }
        }
        // Returns 0 when nothing changed.
        return completados;
    }

    public string TocarParaComecar { get; set; } = "Toque para começar";
    public string EscolhaModelo { get; set; } = "Escolha o seu modelo";
    public string Prepare { get; set; } = "Prepare-se!";
    public string FotoDeTotal { get; set; } = "Foto {0} de {1}";
    public string Sorria { get; set; } = "Sorria!";
    public string Preparando { get; set; } = "Preparando sua foto…";
    public string Repetir { get; set; } = "Repetir";
    public string Continuar { get; set; } = "Continuar";
    public string Imprimir { get; set; } = "Imprimir";
    public string Imprimindo { get; set; } = "Imprimindo…";
    public string Copias { get; set; } = "Cópias";
    public string Concluir { get; set; } = "Concluir";
    public string FotoPronta { get; set; } = "Sua foto está pronta!";
    public string ToqueNoModelo { get; set; } = "Toque no modelo que você quer";
    public string EnfeiteTitulo { get; set; } = "Enfeite sua foto!";
    public string EnfeiteDica { get; set; } = "Toque num emoji e arraste. Para girar e aumentar, use dois dedos ou arraste a bolinha do canto do emoji.";
    public string SemEnfeites { get; set; } = "Sem enfeites";
    public string Pronto { get; set; } = "Pronto";
    public string Cancelar { get; set; } = "Cancelar";
    public string LeiaQrCode { get; set; } = "Escaneie o QR code para receber a foto";
    public string Obrigado { get; set; } = "Obrigado!";
    public string LimiteAtingido { get; set; } = "Limite de impressões atingido";
    public string ImpressaoAguardando { get; set; } = "Sua foto será impressa assim que a impressora estiver pronta. Retire com a nossa equipe!";
    public string CameraIndisponivel { get; set; } = "Um momento, estamos ajustando a câmera…";

    // Termo de uso de imagem (Cabine.Core.Eventos.TermoImagem).
    public string TermoTitulo { get; set; } = "Uso de imagem";
    public string TermoAceito { get; set; } = "Aceito";
    public string TermoNaoAceito { get; set; } = "Não aceito";

    // Cadastro do convidado.
    public string CadastroNome { get; set; } = "Qual é o seu nome?";
    public string CadastroWhatsApp { get; set; } = "Qual é o seu WhatsApp?";
    public string CadastroEmail { get; set; } = "Qual é o seu e-mail?";
    /// <summary>
    /// Placeholders such as {0} and {1} here and in CadastroAceite are indices into the format
    /// values. If an edited text asks for more values than are given, Formatar uses this default
    /// instead.
    /// </summary>
    public string CadastroPasso { get; set; } = "{0} de {1}";
    public string CadastroOpcional { get; set; } = "Se preferir, pode deixar em branco.";
    public string CadastroVoltar { get; set; } = "Voltar";
    public string CadastroProximo { get; set; } = "Próximo";
    public string CadastroPular { get; set; } = "Pular";
    public string CadastroConcluir { get; set; } = "Concluir";
    public string CadastroSim { get; set; } = "Sim";
    public string CadastroNao { get; set; } = "Não";
    public string CadastroAceiteTitulo { get; set; } = "Quer receber novidades?";
    public string CadastroAceite { get; set; } = "Aceito receber novidades de {0}";
    public string CadastroObrigatorio { get; set; } = "Preencha este campo para continuar.";
    public string CadastroEscolha { get; set; } = "Toque numa opção para continuar.";
    public string CadastroEmailInvalido { get; set; } = "Confira o e-mail: ele precisa ter @ e ponto, como nome@gmail.com";
    public string CadastroCelularInvalido { get; set; } = "Confira o número: DDD + 9 dígitos, como (11) 91234-5678";

    // Entrega da foto por QR code e e-mail.
    public string EmailBotao { get; set; } = "E-mail";
    public string EmailTitulo { get; set; } = "Qual é o seu e-mail?";
    public string EmailFrase { get; set; } = "Vamos mandar o link da sua foto para este e-mail.";
    public string EmailEnviar { get; set; } = "Enviar";
    /// <summary>
    /// This current default replaces the old EmailPronto text listed in PadroesAntigos.
    /// </summary>
    public string EmailPronto { get; set; } = "Pronto! O link da foto vai chegar no seu e-mail.";
    public string SemInternet { get; set; } = "Sem internet agora: conecte no Wi-Fi do equipamento para baixar a foto";
    public string BaixarAgora { get; set; } = "Escaneie para baixar a foto agora";
    public string ReceberDepoisQr { get; set; } = "Receber depois: a foto chega neste link quando a internet voltar";
    public string ReceberDepoisEmail { get; set; } = "Receber depois por e-mail";
    public string ReceberDepoisPronto { get; set; } = "Pronto! A foto chega no seu e-mail assim que a internet voltar.";
}
