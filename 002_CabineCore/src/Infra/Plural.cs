/*
 * Builds interface count labels by joining a number with a singular or plural noun, and every
 * helper passes its fixed word pair to De, which uses the singular only when the count is exactly
 * 1.
 */
namespace Cabine.Core.Infra;

/// <summary>
/// Pluralização por quantidade para textos da interface (dias restantes, fotos
/// restantes, e-mails, sessões). Centralizada para não grudar "2dias".
/// </summary>
public static class Plural
{
    /// <summary>"{quantidade} {singular|plural}" respeitando o singular quando = 1.</summary>
    public static string De(int quantidade, string singular, string plural)
        => $"{quantidade} {(quantidade == 1 ? singular : plural)}";

    /// <summary>
    /// Zero and negative counts take the plural, so Dias(0) gives "0 dias" and Dias(-1) gives "-1
    /// dias".
    /// </summary>
    public static string Dias(int quantidade) => De(quantidade, "dia", "dias");
    public static string Fotos(int quantidade) => De(quantidade, "foto", "fotos");
    public static string Emails(int quantidade) => De(quantidade, "e-mail", "e-mails");
    public static string Sessoes(int quantidade) => De(quantidade, "sessão", "sessões");
    public static string Impressoes(int quantidade) => De(quantidade, "impressão", "impressões");
    public static string Modelos(int quantidade) => De(quantidade, "modelo", "modelos");
    public static string Videos(int quantidade) => De(quantidade, "vídeo", "vídeos");
}
