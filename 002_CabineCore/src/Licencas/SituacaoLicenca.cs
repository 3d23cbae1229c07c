/*
 * Licence states; an unset value is Demonstracao, member zero.
 */
namespace Cabine.Core.Licencas;

public enum SituacaoLicenca { Demonstracao, Ativa, Vencida }
