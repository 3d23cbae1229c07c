/*
 * One port's reading from the DNP status library: media count, media, serial, status code and
 * source DLL path.
 */
namespace Cabine.App.Impressao;
internal sealed record LeituraDnp(int Porta, int Restantes, string? Midia, string? Serie, uint Status, string Origem);
