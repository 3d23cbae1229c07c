/*
 * Maps each FormatoArte to its sheet size, copies per sheet, cut rule, frame proportion and
 * display name, and Detectar reuses Proporcao to find the format closest to an image's shape.
 * Folha and Proporcao throw on unlisted values; Copias falls back to one and Nome to the enum
 * text.
 */
namespace Cabine.Core.Layout;

/// Dimensões de impressão de cada formato, em pixels a 300 DPI.
public static class Formatos
{
    /// <summary>
    /// At this density the 1800 by 1200 sheets measure 6 by 4 inches.
    /// </summary>
    public const int Dpi = 300;

    /// Tamanho do arquivo de uma folha, já na orientação em que vai para o driver.
    public static (int Largura, int Altura) Folha(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => (1800, 1200),
        FormatoArte.Tirinha => (1200, 1800),

        // 10x15, sem paginação. Horizontal usa papel 15x10; Vertical, papel vertical.
        FormatoArte.Horizontal10x15 => (1800, 1200),
        FormatoArte.Vertical10x15 => (1200, 1800),

        _ => throw new ArgumentOutOfRangeException(nameof(formato))
    };

    /// Quantas treliças (layouts independentes) cabem em uma folha.
    public static int Copias(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => 2,
        FormatoArte.Tirinha => 2,
        _ => 1
    };

    /// Formatos impressos com corte de 2 polegadas. Hoje fica restrito à TIRINHA.
    public static bool UsaCorteDuasPolegadas(FormatoArte formato) => formato == FormatoArte.Tirinha;

    // Proporção (largura:altura) de cada layout. Usada para detectar o formato
    // de um JSON importado pela forma da moldura, e não pela folha de impressão.
    public static double Proporcao(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => 3.0 / 4.0,
        FormatoArte.Tirinha => 1.0 / 3.0,
        FormatoArte.Horizontal10x15 => 15.0 / 10.0,
        FormatoArte.Vertical10x15 => 10.0 / 15.0,
        _ => throw new ArgumentOutOfRangeException(nameof(formato))
    };

    /// Nome amigável para mensagem de erro e status.
    public static string Nome(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => "Polaroid",
        FormatoArte.Tirinha => "Tirinha",
        FormatoArte.Horizontal10x15 => "10x15 horizontal",
        FormatoArte.Vertical10x15 => "10x15 vertical",
        _ => formato.ToString()
    };

    /// Detecta o formato de gravação de um JSON pela proporção da imagem de referência.
    /// Retorna null se nenhuma proporção conhecida fica dentro da tolerância.
    public static FormatoArte? Detectar(int largura, int altura, double tolerancia = 0.05)
    {
        // Zero or negative sizes would divide by zero or give a meaningless proportion, so they
        // detect nothing.
        if (largura <= 0 || altura <= 0) return null;

        var proporcao = (double)largura / altura;
        FormatoArte? melhor = null;
        var distanciaMelhor = double.MaxValue;

        foreach (var formato in Enum.GetValues<FormatoArte>())
        {
            // Distance is relative to the format's own proportion, so tolerance 0.05 means five
            // percent of it; strict less-than keeps the earlier enum value on ties.
            var relativa = Math.Abs(Proporcao(formato) - proporcao) / Proporcao(formato);
            if (relativa < distanciaMelhor)
            {
                distanciaMelhor = relativa;
                melhor = formato;
            }
        }

        // Example: 1000 by 1000 gives 1.0, and the nearest format is Polaroid at 0.333 relative
        // distance, beyond 0.05, so null; 1200 by 1600 matches Polaroid exactly.
        return distanciaMelhor <= tolerancia ? melhor : null;
    }
}
