namespace Cabine.Assistente;

/// <summary>
/// Resposta do assistente para o Web: o status vira traduzível do lado do Web
/// (segundo o idioma do iPad), a mensagem técnica cai como reserva e vai para o log.
/// Guardada: a tirinha ficou no computador esperando a confirmação do corte.
/// </summary>
public sealed record RespostaImpressao(int Status, bool Ok, string Mensagem, string? Impressora = null, bool Guardada = false);
