namespace Cabine.Assistente;

/// <summary>
/// Resposta do assistente para o Web: o status vira traduzível do lado do Web
/// (segundo o idioma do iPad), a mensagem técnica cai como reserva e vai para o log.
/// </summary>
public sealed record RespostaImpressao(int Status, bool Ok, string Mensagem, string? Impressora = null);
