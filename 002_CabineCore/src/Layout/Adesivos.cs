/*
 * Places colour emoji stickers on a printed sheet. An Adesivo stores one sticker relative to an
 * art area, and Separar splits typed text into whole emoji. Desenhar renders one emoji into a
 * transparent square using the system colour emoji typeface, which is looked up once and kept in a
 * static field. Aplicar draws every sticker into every art area of the layout, clipped to that
 * area, and AplicarEmJpeg wraps it for JPEG bytes. Png keeps encoded emoji in memory per emoji and
 * size.
 */
using System.Collections.Concurrent;
using System.Globalization;
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>Um adesivo de emoji na arte. Posição/tamanho relativos à ÁREA (0–1), imune ao
/// tamanho da arte e ao layout. Rotação em graus.</summary>
public sealed class Adesivo
{
    public string Emoji { get; set; } = "";
    /// <summary>
    /// X and Y are the sticker's centre as fractions of the area's width and height; Aplicar moves
    /// there and draws the bitmap centred on that point.
    /// </summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    /// <summary>
    /// This is a fraction of the area width; the sticker is square, so the same pixel count is used
    /// for its height. Aplicar clamps it to 0.02–2.0.
    /// </summary>
    public double Largura { get; set; } = 0.25;
    public double Rotacao { get; set; }
}

/// <summary>
/// Geração e aplicação de emojis nas áreas de arte. Renderiza com o emoji COLORIDO do sistema
/// (Segoe UI Emoji no Windows) como bitmap e desenha esse bitmap na folha.
/// </summary>
public static class Emojis
{
    // Paleta do picador, por grupo; emojis separados por espaço.
    public static readonly (string Grupo, string Lista)[] Categorias =
    {
        ("Amor",       "❤\uFE0F 🧡 💛 💚 💙 💜 🖤 💖 💗 💓 💞 💕 💘 💝 💟 ❣\uFE0F 💔 💋 💌 😍 🥰 😘 😻 💑 💏"),
        ("Festa",      "🎉 🎊 🥳 🎈 🎂 🍰 🧁 🎁 🎀 🍾 🥂 🍻 🍷 🍸 🍹 🎆 🎇 ✨ 🌟 ⭐ 💫 🎶 🎵 🎤 🎧 🕺 💃 🎭 🏆 🥇 🎖\uFE0F 🎗\uFE0F"),
        ("Rostos",     "😀 😃 😄 😁 😆 😅 😂 🤣 😊 😇 🙂 😉 😌 😋 😛 😜 🤪 😝 🤑 🤗 🤭 🤫 🤔 😎 🤓 🧐 😏 😮 😲 😱 🤯 😳 🥺 😢 😭 😤 😡 🤠 🤩 🥴 😴 😺 😸 😹 🙈 🙉 🙊 👻 💀 👽 🤖 💩 🤡"),
        ("Gestos",     "👍 👎 👏 🙌 👐 🤲 🙏 ✌\uFE0F 🤞 🤟 🤘 👌 🤙 👋 💪 👊 ✊ 🤝 👆 👉 👈 ☝\uFE0F 💅 🤳 👀 👄"),
        ("Acessórios", "👑 💍 💎 🕶\uFE0F 👓 🎩 🧢 👒 🎓 👗 👔 👠 👡 👢 👜 👛 💄 🧣 🧤 🎒 ☂\uFE0F 💐 🔮 🥽 🧸 🎠"),
        ("Bichos e flores", "🦋 🐶 🐱 🐭 🐰 🦊 🐻 🐼 🐨 🐯 🦁 🐮 🐷 🐸 🐵 🐔 🐧 🐦 🦄 🐝 🐞 🐢 🐬 🐳 🦀 🦩 🌸 🌺 🌻 🌼 🌷 🌹 🥀 🌵 🍀 🍁 🌴 🌈 ☀\uFE0F 🌙 ⚡ 🔥 ❄\uFE0F ☃\uFE0F"),
        ("Comidas e bebidas", "🍕 🍔 🍟 🌭 🍿 🥨 🍩 🍪 🍫 🍬 🍭 🍦 🍨 🍧 🍉 🍓 🍒 🍑 🍍 🥑 🍇 🍌 🍎 🥥 🍋 ☕ 🥤 🍺 🥃 🍼"),
        ("Símbolos",   "💯 ✅ ❌ ❓ ❗ 💥 💢 💤 💬 💭 🔔 🎯 🔝 🆒 🆕 🆗 🆙 ♻\uFE0F ⚽ 🏀 🎮 🎲 📸 📷 🎬 🎨 🚀 🛸 🗽 🏝\uFE0F"),
    };

    /// <summary>Sortimento padrão: a paleta inteira, já sem repetir.</summary>
    public static readonly string Padrao = string.Join(" ",
        Categorias.SelectMany(c => Separar(c.Lista)).Distinct());

    /// <summary>Em que grupo um emoji aparece; "Outros" se não estiver em nenhum.</summary>
    public static string CategoriaDe(string emoji)
        => Categorias.FirstOrDefault(c => Separar(c.Lista).Contains(emoji)).Grupo ?? "Outros";

    /// <summary>Partes de um texto separadas por espaço NUNCA quebram um emoji no meio.</summary>
    public static List<string> Separar(string texto)
    {
        var partes = new List<string>();
        // Null, empty or blank text gives an empty list.
        if (string.IsNullOrWhiteSpace(texto)) return partes;
        // Text elements are whole grapheme clusters, so an emoji followed by U+FE0F stays one
        // part; spaces, commas and semicolons are dropped, so "😀,😃 😄" yields three parts.
        var iter = StringInfo.GetTextElementEnumerator(texto);
        while (iter.MoveNext())
        {
            var el = iter.GetTextElement();
            if (!string.IsNullOrWhiteSpace(el) && el != "," && el != ";") partes.Add(el);
        }
        return partes;
    }

    /// <summary>
    /// Shared by every Desenhar call; when the emoji family can't be found, the default typeface is
    /// used instead.
    /// </summary>
    private static SKTypeface? _fonte;

    /// <summary>Bitmap do emoji colorido, centralizado em quadrado transparente, tamanho px.</summary>
    public static SKBitmap Desenhar(string emoji, int tamanho)
    {
        // The bitmap is an 8–2400 px square, so larger requests still get a 2400 px bitmap.
        tamanho = Math.Clamp(tamanho, 8, 2400); // limita o tamanho do bitmap
        _fonte ??= SKTypeface.FromFamilyName("Segoe UI Emoji") ?? SKTypeface.Default;
        var bmp = new SKBitmap(new SKImageInfo(tamanho, tamanho, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        // ~86% do quadrado: preenche bem e dá margem pra rotação não cortar.
        using var font = new SKFont(_fonte, tamanho * 0.86f);
        using var paint = new SKPaint { IsAntialias = true };
        // box holds the glyph's ink bounds relative to the drawing origin; subtracting its
        // midpoint puts the centre of the ink on the centre of the square. With tamanho 100 and
        // box.MidY −35, y is 85.
        font.MeasureText(emoji, out var box, paint);   // caixa de tinta do glifo
        float x = tamanho / 2f - box.MidX;              // centraliza pela BOLHA do emoji,
        float y = tamanho / 2f - box.MidY;              // não pela baseline (assimétrica)
        canvas.DrawText(emoji, x, y, SKTextAlign.Left, font, paint);
        canvas.Flush();
        return bmp;
    }

    /// <summary>PNG do emoji (transparente), memoizado em memória por (emoji, tamanho).</summary>
    private static readonly ConcurrentDictionary<(string Emoji, int Tamanho), byte[]> Cache = new();

    /// <summary>
    /// The first call for a pair renders and encodes the PNG; later calls with the same pair return
    /// the stored bytes, which all callers share.
    /// </summary>
    public static byte[] Png(string emoji, int tamanho)
        => Cache.GetOrAdd((emoji, tamanho),
            chave =>
            {
                using var bmp = Desenhar(chave.Emoji, chave.Tamanho);
                return Imagens.ParaPng(bmp);
            });

    /// <summary>Aplica os adesivos na folha, clipando cada <b>área de ARTE</b>: adesivo não pode
    /// vazar pra fora da área. Posição/tamanho são relativos à área de arte.</summary>
    public static void Aplicar(SKBitmap folha, LayoutFolha layout, IReadOnlyList<Adesivo> adesivos)
    {
        // An empty list leaves the sheet untouched.
        if (adesivos.Count == 0) return;
        using var canvas = new SKCanvas(folha);
        using var paint = new SKPaint { IsAntialias = true };
        var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
        // Every sticker goes into every art area, so 4 areas and 2 stickers render 8 bitmaps;
        // rendering happens per area because the pixel size depends on the area width.
        foreach (var area in layout.AreasArte)
        {
            canvas.Save(); // clip POR área impede vazamento entre fotos
            canvas.ClipRect(SKRect.Create(area.X, area.Y, area.Largura, area.Altura));
            foreach (var a in adesivos)
            {
                // For Largura 0.25 and a 600 px wide area, px is 150.
                int px = (int)Math.Round(Math.Clamp(a.Largura, 0.02, 2.0) * area.Largura);
                using var bmp = Desenhar(a.Emoji, px);
                using var img = SKImage.FromBitmap(bmp);
                canvas.Save();
                // Translating to the sticker centre before rotating makes the sticker turn about
                // its own centre; Save/Restore resets the transform for the next sticker while
                // keeping the area clip.
                canvas.Translate(area.X + (float)(a.X * area.Largura), area.Y + (float)(a.Y * area.Altura));
                canvas.RotateDegrees((float)a.Rotacao);
                // The destination is a px-by-px square centred on the origin; if Desenhar clamped
                // the bitmap, it is scaled to fill this square with Mitchell cubic sampling.
                canvas.DrawImage(img, SKRect.Create(-px / 2f, -px / 2f, px, px), sampling, paint);
                canvas.Restore();
            }
            // Restoring drops this area's clip before the next one is set.
            canvas.Restore();
        }
        canvas.Flush();
    }

    /// <summary>Aplica numa folha JPEG e devolve dois JPEGs: a folha com os adesivos e a
    /// cópia recortada dela.</summary>
    public static (byte[] Colorida, byte[] PB) AplicarEmJpeg(byte[] folhaJpeg, LayoutFolha layout,
                                                             IReadOnlyList<Adesivo> adesivos)
    {
        // An unreadable sheet throws instead of falling back; the RGBA copy is what gets drawn on
        // and encoded.
        using var folha = Imagens.Abrir(folhaJpeg) ?? throw new InvalidDataException("Folha ilegível.");
        using var bmp = folha.Copy(SKColorType.Rgba8888)
                        ?? throw new InvalidOperationException("Falha ao preparar a folha.");
        Aplicar(bmp, layout, adesivos);
        // The copy is cut from the bitmap after the stickers are drawn, so it carries them too;
        // the sheet is encoded at quality 95 and the copy at 90, both at 300 dpi.
        using var copia = Montador.RecortarUmaCopia(bmp, layout);
        return (Imagens.ParaJpeg(bmp, 95, Formatos.Dpi), Imagens.ParaJpeg(copia, 90, Formatos.Dpi));
    }
}
