/*
 * Returns the consent text shown before photos: the event's own text trimmed, or the built-in
 * Padrao when that text is null, empty or whitespace.
 */
namespace Cabine.Core.Eventos;

public static class TermoImagem
{
    public const string Padrao = "Ao continuar, você autoriza o uso das fotos tiradas nesta cabine para entrega a você e aos organizadores deste evento, e para divulgação do evento pelos organizadores.\n\nAs fotos ficam guardadas pelo tempo necessário para a entrega. Para pedir que suas fotos sejam apagadas, fale com a equipe do evento.";

    public static string Texto(ConfigEvento config)
        => string.IsNullOrWhiteSpace(config.TextoTermoImagem) ? Padrao : config.TextoTermoImagem.Trim();
}
