/*
 * Immutable records for the computer details sent with each error batch and for one named
 * diagnostic result.
 */
namespace Cabine.Core.Infra;

public sealed record DadosDoComputador(string Versao, string Nome, string Windows, string Maquina);

public sealed record ItemDiagnostico(string Nome, SituacaoDiagnostico Situacao, string Detalhe);
