/*
 * Records passed around for printing. TrabalhoImpressao carries the JPEG bytes, format, copies
 * and name of one job. StatusImpressora reports printer state, with optional details.
 */
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using System.Printing;

namespace Cabine.App.Impressao;

public sealed record TrabalhoImpressao(byte[] Jpeg, FormatoArte Formato, int Copias, string Nome);

public sealed record StatusImpressora(
    bool Ok,
    string Mensagem,
    int TrabalhosNaFila,
    bool SemPapel = false,
    string? Modelo = null,
    string? SituacaoCorte = null,
    // Uma ação que cabe na mão (se houver) neste estado.
    string? Dica = null,
    // A tirinha sai cortada nesta impressora (null: não deu para saber).
    bool? TirinhaGarantida = null);
