/*
 * Option enums whose zero, default value is each one's first member, such as DigitalEImpressa.
 */
namespace Cabine.Core.Eventos;

public enum TipoEntrega { DigitalEImpressa, SoDigital, SoImpressa }
public enum TipoPassoCadastro { Nome, WhatsApp, Email, Pergunta, Aceite }
public enum TipoPergunta { TextoCurto, SimNao, MultiplaEscolha }
