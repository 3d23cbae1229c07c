using System.Text.Json;
using Cabine.Core.Impressao;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Como o tirinha com QR é cortado. DNP com corte automático usa o
/// FullCut da DS40; qualquer outra impressora sem corte automático a gente
/// garante no desenho do próprio tirinha, cortando na janela entre as duas
/// fotos — só bloqueia para traço de alinhamento que o vendedor ofereceu e
/// aquela impressora não entrega.
/// </summary>
internal enum CorteTirinha
{
    AutomaticoDnp = 0,
    PelaJanelaDaImpressora = 1,
    NaoCorta = 2,
}
