/*
 * Diagnostic states; a default-initialised value reads as Rodando, since it is member zero.
 */
namespace Cabine.Core.Infra;

public enum SituacaoDiagnostico { Rodando, Ok, Atencao, Erro }
