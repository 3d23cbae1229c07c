/*
 * Immutable records hold a customer's branding proposal: visual choices, uploaded files keyed by
 * name, and proposal state. PropostaMarca derives its state flags from the Estado string and lists
 * filled frame slots by keeping those MarcaCliente.VagasMoldura entries present as Arquivos keys.
 */
namespace Cabine.Core.Eventos;

/// <summary>
/// Arquivo enviado por um cliente junto com a proposta de marca.
/// </summary>
public sealed record ArquivoMarca(string Nome, string Tipo, long Tamanho, int? Largura, int? Altura);

/// <summary>
/// Visuais da proposta. Não têm booleano: a presença na proposta é a escolha — o
/// cliente escolheu, a foto foi junto, aparece. Só os textos (dicionário
/// id→valor) e o sem-marca ficam na proposta.
/// </summary>
public sealed record VisualMarca(
    string CorFundo, string CorDestaque, string CorTexto, string CorContagem,
    string Fonte, string PosicaoLogo, string TamanhoLogo,
    IReadOnlyDictionary<string, string> Textos,
    bool SemMarcaIxtaLia = true);

/// <summary>
/// Vencido is passed in as a value, not worked out from Validade.
/// </summary>
public sealed record PropostaMarca(
    string Codigo, string Evento, string Estado, int Versao,
    DateTime? Enviado, DateTime Validade, bool Vencido,
    VisualMarca Visual,
    IReadOnlyDictionary<string, ArquivoMarca> Arquivos,
    string Observacoes)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so "Enviada" yields false.
    /// </summary>
    public bool Enviada => Estado == "enviada";
    /// <summary>
    /// For any Estado other than these two strings, both flags are false.
    /// </summary>
    public bool Aplicada => Estado == "aplicada";

    /// <summary>Vagas de moldura que o cliente mandou.</summary>
    public IEnumerable<string> Molduras => MarcaCliente.VagasMoldura.Where(Arquivos.ContainsKey);
}
