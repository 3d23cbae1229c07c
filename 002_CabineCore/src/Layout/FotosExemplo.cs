/*
 * Supplies sample portraits for layout capture areas: SugerirPeloNome picks an event type by
 * keywords, Original loads each embedded JPEG once and caches it at most 1280 pixels wide, and
 * Gerar draws a cached image covering the requested frame, or a flat dark fill when the type has
 * no photos.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// Banco de fotos anônimas (geradas por IA) por tipo de evento. Embutido no próprio
/// assembly, então o binário continua único e o editor não depende de nenhum arquivo
/// solto do lado. Cada tipo tem quatro retratos (_1..._4).
public static class FotosExemplo
{
    // Quatro retratos por tipo.
    private const int FotosPorTipo = 4;

    // Fotos já abertas (e reduzidas), por nome de recurso. O Debutante reaproveita as
    // de aniversário.
    private static readonly ConcurrentDictionary<string, SKBitmap> Abertas = new();

    public static string Nome(TipoExemplo tipo) => tipo switch
    {
        TipoExemplo.Casamento => "Casamento",
        TipoExemplo.Aniversario => "Aniversário",
        TipoExemplo.Debutante => "Debutante / 15 anos",
        TipoExemplo.Corporativo => "Corporativo",
        _ => "Sem exemplo"
    };

    /// Chute a partir do nome do evento, para o editor já trazer as fotos desse tipo
    /// quando o operador preenche o nome. É só um pontapé: o seletor muda à mão.
    /// O padrão é casamento: é o evento mais comum na cabine e as fotos são anônimas.
    public static TipoExemplo SugerirPeloNome(string nomeEvento)
    {
        var n = nomeEvento.ToLowerInvariant();
        string[] aniversario = ["aniver", "anos", "debut", "15 ", "festa", "niver", "chá", "cha de", "baile", "formatura"];
        string[] corporativo = ["corporat", "empresa", "confraterniz", "ativação", "ativacao", "congresso",
            "feira", "lançamento", "lancamento", "advogad", "ltda", "s.a", "inc"];

        // Order settles overlaps: a name holding both 'noiva' and 'festa' is Casamento, since this
        // test runs first.
        if (n.Contains("casamento") || n.Contains("noiv") || n.Contains("bodas")) return TipoExemplo.Casamento;
        // Antes da lista de aniversário: debutantes também são 'X anos'.
        if (n.Contains("debut") || n.Contains("15 anos") || n.Contains("quinze anos")) return TipoExemplo.Debutante;
        // Loose keys mean 'festa da empresa' lands here rather than in Corporativo, because this
        // test runs before the corporate list.
        if (aniversario.Any(n.Contains)) return TipoExemplo.Aniversario;
        if (corporativo.Any(n.Contains)) return TipoExemplo.Corporativo;

        return TipoExemplo.Casamento;
    }

    private static SKBitmap? Original(TipoExemplo tipo, int numero)
    {
        // Debutante uses the birthday resource name, so both types share cached bitmaps; other
        // values get null.
        var recurso = tipo switch
        {
            TipoExemplo.Casamento => "casamento",
            TipoExemplo.Aniversario or TipoExemplo.Debutante => "aniversario",
            TipoExemplo.Corporativo => "corporativo",
            _ => null
        };
        if (recurso is null) return null;

        // numero wraps onto 1..4: 0 or below becomes 1, and 6 becomes (6-1)%4+1 = 2.
        var nome = $"Cabine.Core.Exemplos.{recurso}_{(Math.Max(1, numero) - 1) % FotosPorTipo + 1}.jpg";
        // Under concurrent first use the factory may run twice, but every caller receives the
        // single stored bitmap.
        return Abertas.GetOrAdd(nome, n =>
        {
            using var fluxo = typeof(FotosExemplo).Assembly.GetManifestResourceStream(n);
            if (fluxo is null) return null!;

            using var decodificada = SKBitmap.Decode(fluxo);
            if (decodificada is null) return null!;

            // The decoded bitmap is disposed when the lambda ends, so small images are returned as
            // copies the cache keeps.
            if (decodificada.Width <= 1280) return decodificada.Copy();

            // Height keeps the aspect ratio: 2560 by 1920 becomes 1280 by 960.
            var info = new SKImageInfo(1280, (int)Math.Round(decodificada.Height * 1280.0 / decodificada.Width), SKColorType.Rgba8888, SKAlphaType.Premul);
            return decodificada.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
        });
    }

    /// Uma foto do tipo pedido, escalada para cobrir o quadro inteiro (sobra cortada
    /// igualmente dos dois lados).
    public static SKBitmap? Gerar(TipoExemplo tipo, int numero, int largura, int altura)
    {
        largura = Math.Max(16, largura);
        altura = Math.Max(16, altura);

        var bitmap = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);

        var orig = Original(tipo, numero);
        if (orig is null)
        {
            // Tipo sem banco de fotos: fundo cinza-escuro liso.
            canvas.Clear(new SKColor(0x2A, 0x2A, 0x2A));
            return bitmap;
        }

        // The larger ratio makes the image cover the frame: 1280 by 960 into 400 by 600 uses
        // 0.625, drawing 800 by 600 at x -200 and trimming 200 pixels per side.
        var escala = Math.Max((float)largura / orig.Width, (float)altura / orig.Height);
        var dw = orig.Width * escala;
        var dh = orig.Height * escala;
        var destino = SKRect.Create((largura - dw) / 2f, (altura - dh) / 2f, dw, dh);

        // Only this wrapper is disposed; the cached original stays for later calls.
        using var imagem = SKImage.FromBitmap(orig);
        canvas.DrawImage(imagem, destino, new SKSamplingOptions(SKCubicResampler.Mitchell));
        canvas.Flush();
        return bitmap;
    }
}
