/*
 * Option enums whose zero, default value is each one's first member, such as DigitalEImpressa.
 */
namespace Cabine.Core.Eventos;

public enum TipoEntrega { DigitalEImpressa, SoDigital, SoImpressa }
public enum TipoPassoCadastro { Nome, WhatsApp, Email, Pergunta, Aceite }
public enum TipoPergunta { TextoCurto, SimNao, MultiplaEscolha }
public enum PosicaoLogo { TopoCentro, CantoEsquerdo, CantoDireito, Nenhuma }
public enum TamanhoLogo { Pequeno, Medio, Grande }
/// <summary>Quando o formulário do convidado aparece: antes ou depois das fotos.</summary>
public enum MomentoCadastro { AntesDasFotos, DepoisDasFotos }
