/*
 * Turns a photo into one of several stylized renderings. It downscales the photo with cubic
 * resampling, unpacks it into float RGB planes, runs the chosen chain of filters on those planes,
 * and scales the result back to the original size. Each effect combines shared building blocks: a
 * percentile contrast stretch, Kuwahara smoothing over integral images, a three-pass box blur,
 * Sobel edge magnitude, tone banding, saturation and deterministic per-index noise. The filters
 * change the Pixels raster in place or replace its channel arrays, so the order of calls inside an
 * effect shapes the result. An optional person mask, resampled to the working size, is passed only
 * to pop art.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
namespace Cabine.Core.Efeitos;
/// <summary>Efeitos artísticos para pets e desenho: stylization não fotoreal.</summary>
public static class EfeitosArtisticos
{
    /// <summary>Efeitos prontos sem parâmetros de estilo.</summary>
    public static readonly EfeitoArtistico[] Disponiveis = Enum.GetValues<EfeitoArtistico>();
    /// <summary>
    /// Cap on the longer side for effects other than cartoon, pencil and comics, which use 1100; a
    /// 4000×3000 photo scales by 0.4 to 1600×1200.
    /// </summary>
    const int LadoTrabalho = 1600;

    /// <summary>Normaliza um efeito recebido de configuração ou interface.</summary>
    public static EfeitoArtistico Valido(EfeitoArtistico efeito) =>
        Disponiveis.Contains(efeito) ? efeito : EfeitoArtistico.Nenhum;

    /// <summary>Nome amigável do efeito para o usuário.</summary>
    public static string Nome(EfeitoArtistico efeito) => efeito switch
    {
        EfeitoArtistico.Cartoon => "Cartoon",
        EfeitoArtistico.Lapis => "Desenho a lápis",
        EfeitoArtistico.Quadrinhos => "HQ (quadrinhos)",
        EfeitoArtistico.Aquarela => "Aquarela",
        EfeitoArtistico.PopArt => "Pop art",
        EfeitoArtistico.PretoBrancoDramatico => "Preto e branco dramático",
        _ => "Sem efeito",
    };

    /// <summary>Aplica o efeito e reduz internamente o custo de resposta.</summary>
    /// <param name="pessoas">0 fundo, 1 pessoa, mesmo tamanho da foto; null = sem recorte.</param>
    public static SKBitmap Aplicar(SKBitmap foto, EfeitoArtistico efeito, float[]? pessoas = null)
    {
        // Returns a copy even here, so the caller always receives a new bitmap of its own.
        if (efeito == EfeitoArtistico.Nenhum) return foto.Copy();
        // Cartoon e desenhos a traço trabalham numa resolução menor
        using var reduzida = Reduzir(foto, efeito is EfeitoArtistico.Cartoon or EfeitoArtistico.Lapis or EfeitoArtistico.Quadrinhos ? 1100 : LadoTrabalho);
        // Reduzir always yields an Rgba8888 bitmap, so the 4-byte pixel layout expected by
        // Pixels.De holds.
        var img = Pixels.De(reduzida);
        // The mask arrives in full-resolution coordinates and is resampled so that index i lines
        // up with the reduced raster's index i.
        var mascara = pessoas == null ? null : ReduzirMascara(pessoas, foto.Width, foto.Height, img.W, img.H);
        // Any value without a case runs no filter, and the output is just the resampled photo.
        switch (efeito)
        {
            case EfeitoArtistico.Cartoon: Cartoon(img); break;
            case EfeitoArtistico.Lapis: Lapis(img); break;
            case EfeitoArtistico.Quadrinhos: Quadrinhos(img); break;
            case EfeitoArtistico.Aquarela: Aquarela(img); break;
            case EfeitoArtistico.PopArt: PopArt(img, mascara); break;
            case EfeitoArtistico.PretoBrancoDramatico: PretoBranco(img); break;
        }
        using var saida = img.ParaBitmap();
        // The returned bitmap has the original size and is Rgba8888 premultiplied with opaque
        // alpha; the working-size bitmap is disposed after being drawn.
        return Redimensionar(saida, foto.Width, foto.Height);
    }

    // ---------------------------------------------------------------- efeitos

    /// <summary>Bico abstrato: Kuwahara + traçado editorial.</summary>
    static void Cartoon(Pixels img)
    {
        // Stretching contrast first lets the Kuwahara variances and the fixed edge threshold work
        // on a full tonal range.
        AutoNiveis(img);
        // The radius scales with the long side, so at L=1100 it is 6; it is never below 3.
        Kuwahara(img, Math.Max(3, img.L / 160));
        // Edges are measured before tone banding, so the steps between bands never enter the edge
        // map.
        var bordas = Bordas(img, 1.0f);
        TonsDeLuz(img, 5);
        Saturar(img, 1.3f);
        // A thickness of 0 applies the edge mask without dilation.
        EscurecerBordas(img, bordas, limite: 22, forca: 0.85f, espessura: 0);
    }

    /// <summary>Planos de cor geométricos em vez de pontos regulares de halftone.</summary>
    static void TonsDeLuz(Pixels img, int niveis)
    {
        // Quantizes luminance into bands and scales all three channels by one ratio, which keeps
        // each pixel's hue.
        var nivel = 255f / niveis;
        for (var i = 0; i < img.R.Length; i++)
        {
            // The floor of 1 keeps black pixels from dividing by zero.
            var luminancia = MathF.Max(1, img.Luminancia(i));
            // With 5 levels the band width is 51: luminance 100 gives floor 1, so (1.6)·51 = 81.6
            // and a factor of 0.816; luminance 250 gives 4.6·51 = 234.6.
            var novaLuminancia = MathF.Min(255, (MathF.Floor(luminancia / nivel) + 0.6f) * nivel);
            img.Multiplicar(i, novaLuminancia / luminancia);
        }
    }

    /// <summary>Alonga o contraste usando percentis robustos, ignorando specs.</summary>
    static void AutoNiveis(Pixels img)
    {
        var cinza = Cinza(img);
        var ordenado = (float[])cinza.Clone();
        Array.Sort(ordenado);
        // Takes the 2nd and 98.5th percentiles so a few specular or pitch-black pixels don't set
        // the range.
        var preto = ordenado[(int)(ordenado.Length * 0.02)];
        var branco = ordenado[(int)(ordenado.Length * 0.985)];
        // The minimum span of 30 stops near-flat images from being amplified wildly. With black 20
        // and white 220, channel 120 maps to 127.5; results outside 0–255 stay unclamped until
        // output.
        var amplitude = MathF.Max(30, branco - preto);
        for (var i = 0; i < cinza.Length; i++)
        {
            img.Definir(
                i,
                (img.R[i] - preto) * 255 / amplitude,
                (img.G[i] - preto) * 255 / amplitude,
                (img.B[i] - preto) * 255 / amplitude);
        }
    }

    /// <summary>
    /// Nearest-neighbour sampling with clamped source indices; for w=4000 and nw=1600, x=1 reads
    /// source column floor(2.5)=2.
    /// </summary>
    static float[] ReduzirMascara(float[] m, int w, int h, int nw, int nh)
    {
        var r = new float[nw * nh];
        for (var y = 0; y < nh; y++)
        {
            var fy = Math.Min(h - 1, (int)(y * ((float)h / nh)));
            for (var x = 0; x < nw; x++)
                r[y * nw + x] = m[fy * w + Math.Min(w - 1, (int)(x * ((float)w / nw)))];
        }
        return r;
    }

    /// <summary>Lápis: dodge rasterabile (cinza / (255 − desfocado de 255−cinza)).</summary>
    static void Lapis(Pixels img)
    {
        // A light pre-blur, sigma ≈ 1.2 at L=1100, quiets sensor noise before the dodge; sigma
        // below 0.5 leaves the planes unchanged.
        Suavizar(img, img.L / 900f);
        var cinza = Cinza(img);
        var invertida = new float[cinza.Length];
        for (var i = 0; i < cinza.Length; i++) invertida[i] = 255 - cinza[i];
        // A wide blur, sigma ≈ 12 at L=1100, sets how far a dark feature spreads into a stroke.
        var desfocada = Borrar(invertida, img.W, img.H, img.L / 90f);
        for (var i = 0; i < cinza.Length; i++)
        {
            // Where a pixel matches its blurred surroundings the result saturates to white: gray
            // 100 with blurred inverse 155 gives 255. With blurred inverse 120 it gives
            // 100·255/135 ≈ 189. The floor of 1 guards division when the blurred inverse is 255.
            var tom = MathF.Min(255, cinza[i] * 255 / MathF.Max(1, 255 - desfocada[i]));
            // grafite sobre papel claro: tons de meio viram cinza, área escura segue preta
            tom = 255 * MathF.Pow(tom / 255, 2.2f);
            // traços levemente variados, como carvão irregular de verdade
            var rugosidade = (Ruido(i) - 0.5f) * 10;
            // Scaling the channels 0.99/0.975/0.94 gives a slightly warm paper tint, and the noise
            // adds at most ±5 per channel.
            img.Definir(i, tom * 0.99f + rugosidade, tom * 0.975f + rugosidade, tom * 0.94f + rugosidade);
        }
    }

    /// <summary>HQ: traços fortes e cores em planos desenhados com grade editorial.</summary>
    static void Quadrinhos(Pixels img)
    {
        AutoNiveis(img);
        Kuwahara(img, Math.Max(3, img.L / 140));
        var bordas = Bordas(img, 1.2f);
        TonsDeLuz(img, 4);
        // saturação calculada sobre a imagem já clareada, senão isso satura o branco
        Saturar(img, 1.7f);
        // Halftone cell size: 5 at L=1100, never below 5.
        var meiotom = Math.Max(5, img.L / 220);
        for (var y = 0; y < img.H; y++) for (var x = 0; x < img.W; x++)
        {
            var i = y * img.W + x;
            var l = img.Luminancia(i) / 255;
            // Very dark and very bright pixels get no dots, so shadows and highlights stay flat.
            if (l < 0.22f || l > .85f) continue;
            // Integer division snaps x to its cell, so cx is the cell centre.
            var cx = x / meiotom * meiotom + meiotom / 2f;
            var cy = y / meiotom * meiotom + meiotom / 2f;
            // The dot radius grows as luminance falls; l=0.5 with a cell of 5 gives 5·0.5·0.5·1.1
            // = 1.375.
            var raio = meiotom * 0.5f * (1 - l) * 1.1f;
            if ((x - cx) * (x - cx) + (y - cy) * (y - cy) < raio * raio) img.Multiplicar(i, 0.72f);
        }
        // One dilation widens lines by a pixel in the four neighbour directions before they are
        // darkened at full strength.
        EscurecerBordas(img, bordas, limite: 22, forca: 1.0f, espessura: 1);
    }

    /// <summary>Aquarela: Kuwahara com pigmento só levemente assentado no papel.</summary>
    static void Aquarela(Pixels img)
    {
        Kuwahara(img, Math.Max(3, img.L / 180));
        Saturar(img, 1.15f);
        var bordas = Bordas(img, 1.5f);
        // Papel claro e pigmento seco: o Kuwahara age como desenho, não como pintura digital
        for (var i = 0; i < img.R.Length; i++)
        {
            // Paper texture darkens each pixel by 0–6% based on the index noise.
            var papel = 1f - Ruido(i) * 0.06f;
            // Edges above 25 darken up to 35% at strength 145; an edge of 85 gives a factor of 1 −
            // 0.5·0.35 = 0.825.
            var contorno = 1f - Math.Clamp((bordas[i] - 25) / 120f, 0, 1) * 0.35f;
            var tom = papel * contorno;
            // Compressing channels to 25–254.5 lifts shadows, as pigment on light paper does.
            img.Definir(i, (img.R[i] * 0.9f + 25) * tom, (img.G[i] * 0.9f + 25) * tom, (img.B[i] * 0.9f + 25) * tom);
        }
    }

    /// <summary>Pop art: cores chapadas, borda preta e contorno da pessoa destacado.</summary>
    static void PopArt(Pixels img, float[]? pessoas)
    {
        // The blur, sigma ≈ 6 at L=1600, merges small detail into larger flat regions before
        // thresholding.
        Suavizar(img, img.L / 260f);
        var cinza = Cinza(img);
        (float R, float G, float B)[] paleta =
        [
            (27, 20, 100), (228, 0, 124), (255, 212, 0),
        ];
        // Thresholds come only from pixels the mask marks as person (above 0.5), so the three
        // bands split the subject's own tones.
        var relevo = Enumerable.Range(0, cinza.Length)
            .Where(i => pessoas == null || pessoas[i] > 0.5f).Select(i => cinza[i]).ToArray();
        // Falls back to the whole image when fewer than 100 person pixels exist.
        if (relevo.Length < 100) relevo = cinza;
        Array.Sort(relevo);
        // The 38th and 75th percentiles split the tones into about 38% first colour, 37% second
        // and 25% third.
        var limite1 = relevo[(int)(relevo.Length * 0.38)];
        var limite2 = relevo[(int)(relevo.Length * 0.75)];
        // fundo dos retratos pop art: azul chapado que contorna quem está na foto
        var fundo = (0f, 183f, 235f);
        for (var i = 0; i < cinza.Length; i++)
        {
            var c = cinza[i] < limite1 ? paleta[0] : cinza[i] < limite2 ? paleta[1] : paleta[2];
            if (pessoas != null)
            {
                // The mask value blends linearly from the background colour (p=0) to the palette
                // colour (p=1), so soft mask edges give a soft outline.
                var p = pessoas[i];
                c = (fundo.Item1 + (c.R - fundo.Item1) * p, fundo.Item2 + (c.G - fundo.Item2) * p,
                     fundo.Item3 + (c.B - fundo.Item3) * p);
            }
            img.Definir(i, c.R, c.G, c.B);
        }
    }

    static void PretoBranco(Pixels img)
    {
        var cx = img.W / 2f;
        var cy = img.H / 2f;
        var raio = MathF.Sqrt(cx * cx + cy * cy);
        for (var y = 0; y < img.H; y++) for (var x = 0; x < img.W; x++)
        {
            var i = y * img.W + x;
            // These channel weights (0.45/0.45/0.1) differ from Luminancia, letting blue
            // contribute less.
            var l = (img.R[i] * 0.45f + img.G[i] * 0.45f + img.B[i] * 0.1f) / 255f;
            // Applying smoothstep twice steepens contrast: 0.25 becomes 0.156, then about 0.066,
            // while 0.5 stays 0.5.
            l = l * l * (3 - 2 * l); l = l * l * (3 - 2 * l);
            // Distance is normalized by the half-diagonal, so corners reach 1 and are multiplied
            // by 0.55 while the centre is unchanged.
            var distancia = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / raio;
            l *= 1 - 0.45f * distancia * distancia;
            // Adds grain of at most ±7 levels.
            var tom = l * 255 + (Ruido(i) - 0.5f) * 14f;
            img.Definir(i, tom, tom, tom);
        }
    }

    /// <summary>Redução por Mitchell para ficar nítido sem reter a imagem em resolução integral.</summary>
    internal static SKBitmap Reduzir(SKBitmap foto, int lado)
    {
        // Images already within the limit are copied, not enlarged.
        var maior = Math.Max(foto.Width, foto.Height);
        if (maior <= lado) return foto.Copy(SKColorType.Rgba8888);
        var escala = lado / (double)maior;
        return Redimensionar(foto, (int)Math.Round(foto.Width * escala), (int)Math.Round(foto.Height * escala));
    }

    /// <summary>Reamplia para o tamanho original com resampling cúbico Mitchell.</summary>
    internal static SKBitmap Redimensionar(SKBitmap origem, int largura, int altura)
    {
        // Draws the whole source into the full destination rectangle, so the aspect ratio follows
        // the requested width and height.
        var saida = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(saida);
        using var imagem = SKImage.FromBitmap(origem);
        canvas.DrawImage(imagem, SKRect.Create(largura, altura),
            new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        canvas.Flush();
        return saida;
    }

    // ---------------------------------------------------------------- imagem

    /// <summary>Converte RGB para luminância usando pesos de vídeo digital.</summary>
    internal static float[] Cinza(Pixels img)
    {
        var cinza = new float[img.R.Length];
        for (var i = 0; i < cinza.Length; i++) cinza[i] = img.Luminancia(i);
        return cinza;
    }

    static void Suavizar(Pixels img, float sigma)
    {
        img.R = Borrar(img.R, img.W, img.H, sigma);
        img.G = Borrar(img.G, img.W, img.H, sigma);
        img.B = Borrar(img.B, img.W, img.H, sigma);
    }

    static void Posterizar(Pixels img, int niveis)
    {
        var nivel = 255f / (niveis - 1);
        for (var i = 0; i < img.R.Length; i++)
            img.Definir(i, MathF.Round(img.R[i] / nivel) * nivel,
                          MathF.Round(img.G[i] / nivel) * nivel, MathF.Round(img.B[i] / nivel) * nivel);
    }

    static void Saturar(Pixels img, float fator)
    {
        for (var i = 0; i < img.R.Length; i++)
        {
            var l = img.Luminancia(i);
            img.Definir(i, l + (img.R[i] - l) * fator, l + (img.G[i] - l) * fator, l + (img.B[i] - l) * fator);
        }
    }

    /// <summary>Módulo do gradiente de Sobel: detector de contornos leve e separável.</summary>
    static float[] Bordas(Pixels img, float sigma)
    {
        // Blurring before Sobel keeps texture and noise from reading as edges.
        var c = Borrar(Cinza(img), img.W, img.H, sigma);
        var w = img.W;
        var e = new float[c.Length];
        // The outermost rows and columns stay 0 because the 3×3 kernel needs neighbours.
        for (var y = 1; y < img.H - 1; y++) for (var x = 1; x < w - 1; x++)
        {
            var i = y * w + x;
            var gx = -c[i - w - 1] - 2 * c[i - 1] - c[i + w - 1] + c[i - w + 1] + 2 * c[i + 1] + c[i + w + 1];
            var gy = -c[i - w - 1] - 2 * c[i - w] - c[i - w + 1] + c[i + w - 1] + 2 * c[i + w] + c[i + w + 1];
            // Dividing by 4 keeps a step's magnitude in its own units: a vertical step from 0 to
            // 100 gives gx = 400, so e = 100.
            e[i] = MathF.Sqrt(gx * gx + gy * gy) / 4;
        }
        return e;
    }

    static void EscurecerBordas(Pixels img, float[] bordas, float limite, float forca, int espessura)
    {
        var mascara = new float[bordas.Length];
        for (var i = 0; i < bordas.Length; i++)
            mascara[i] = Math.Clamp((bordas[i] - limite) / limite, 0, 1);
        for (var d = 0; d < espessura; d++) mascara = Dilatar(mascara, img.W, img.H);
        for (var i = 0; i < mascara.Length; i++)
            if (mascara[i] > 0) img.Multiplicar(i, 1 - forca * mascara[i]);
    }

    static float[] Dilatar(float[] v, int w, int h)
    {
        // Reads always come from v, so writes within a pass never grow the mask more than one
        // pixel; border rows and columns are copied unchanged.
        var r = (float[])v.Clone();
        for (var y = 1; y < h - 1; y++) for (var x = 1; x < w - 1; x++)
        {
            var i = y * w + x;
            r[i] = Math.Max(Math.Max(Math.Max(v[i], v[i - 1]), Math.Max(v[i + 1], v[i - w])), v[i + w]);
        }
        return r;
    }

    /// <summary>Três passes de caixa aproximam bem o desfoque gaussiano.</summary>
    internal static float[] Borrar(float[] origem, int w, int h, float sigma)
    {
        if (sigma < 0.5f) return (float[])origem.Clone();
        // A sigma of 12.2 gives radius round(11.59) = 12.
        var raio = Math.Max(1, (int)Math.Round(sigma * .95f));
        var atual = (float[])origem.Clone();
        var saida = new float[atual.Length];
        // Ping-pongs between the two buffers; each pass ends with its result back in atual.
        for (var passe = 0; passe < 3; passe++)
        {
            MediaHorizontal(atual, saida, w, h, raio);
            MediaVertical(saida, atual, w, h, raio);
        }
        return atual;
    }

    static void MediaHorizontal(float[] o, float[] d, int w, int h, int r)
    {
        // Out-of-range samples repeat the edge pixel, so the divisor stays a constant 2r+1.
        var n = 2 * r + 1;
        for (var y = 0; y < h; y++)
        {
            var linha = y * w;
            float soma = 0;
            for (var x = -r; x <= r; x++) soma += o[linha + Math.Clamp(x, 0, w - 1)];
            for (var x = 0; x < w; x++)
            {
                d[linha + x] = soma / n;
                // The window slides by adding the pixel entering at x+r+1 and removing the one at
                // x−r, both clamped, so each output costs constant time.
                soma += o[linha + Math.Min(w - 1, x + r + 1)] - o[linha + Math.Max(0, x - r)];
            }
        }
    }

    static void MediaVertical(float[] o, float[] d, int w, int h, int r)
    {
        var n = 2 * r + 1;
        for (var x = 0; x < w; x++)
        {
            float soma = 0;
            for (var y = -r; y <= r; y++) soma += o[Math.Clamp(y, 0, h - 1) * w + x];
            for (var y = 0; y < h; y++)
            {
                d[y * w + x] = soma / n;
                // The same sliding sum runs down each column, with row indices clamped at the top
                // and bottom.
                soma += o[Math.Min(h - 1, y + r + 1) * w + x] - o[Math.Max(0, y - r) * w + x];
            }
        }
    }

    /// <summary>
    /// Filtro de Kuwahara: escolhe a janela de menor variância entre quatro blocos,
    /// preservando bordas e pintando a área com tom uniforme. Usa imagens integrais.
    /// </summary>
    static void Kuwahara(Pixels img, int r)
    {
        int largura = img.W, altura = img.H;
        // The extra leading row and column of zeros let Soma read index 0 for rectangles touching
        // the image's top or left edge.
        int pitch = largura + 1;
        var intR = new long[pitch * (altura + 1)];
        var intG = new long[intR.Length];
        var intB = new long[intR.Length];
        var intL = new long[intR.Length];
        var intQ = new long[intR.Length];
        // Sums the half-open rectangle [x0,x1)×[y0,y1) with four lookups.
        long Soma(long[] integral, int x0, int y0, int x1, int y1)
            => integral[y1 * pitch + x1] - integral[y0 * pitch + x1] - integral[y1 * pitch + x0] + integral[y0 * pitch + x0];
        for (var y = 0; y < altura; y++)
        {
            long linhaR = 0, linhaG = 0, linhaB = 0, linhaL = 0, linhaQ = 0;
            for (var x = 0; x < largura; x++)
            {
                var i = y * largura + x;
                // Values are truncated to long before summing. Long storage is needed because
                // squared luminance over an 1100×825 raster at 255 already totals about 5.9e10,
                // beyond Int32.
                var l = (long)img.Luminancia(i);
                linhaR += (long)img.R[i]; linhaG += (long)img.G[i]; linhaB += (long)img.B[i];
                linhaL += l; linhaQ += l * l;
                var celula = (y + 1) * pitch + (x + 1);
                // Each cell is the running row sum plus the cell directly above.
                intR[celula] = intR[celula - pitch] + linhaR;
                intG[celula] = intG[celula - pitch] + linhaG;
                intB[celula] = intB[celula - pitch] + linhaB;
                intL[celula] = intL[celula - pitch] + linhaL;
                intQ[celula] = intQ[celula - pitch] + linhaQ;
            }
        }
        var outR = new float[img.R.Length];
        var outG = new float[outR.Length];
        var outB = new float[outR.Length];
        for (var y = 0; y < altura; y++)
        for (var x = 0; x < largura; x++)
        {
            double melhor = double.MaxValue;
            float r0 = 0, g0 = 0, b0 = 0;
            for (var quadrante = 0; quadrante < 4; quadrante++)
            {
                // Quadrants 0–3 are top-left, top-right, bottom-left and bottom-right, each (r+1)²
                // pixels including the centre row and column, clipped at the borders; r=6 gives
                // 7×7 = 49.
                var x0 = Math.Max(0, quadrante % 2 == 0 ? x - r : x);
                var x1 = Math.Min(largura, (quadrante % 2 == 0 ? x : x + r) + 1);
                var y0 = Math.Max(0, quadrante < 2 ? y - r : y);
                var y1 = Math.Min(altura, (quadrante < 2 ? y : y + r) + 1);
                var n = (x1 - x0) * (y1 - y0);
                var media = (double)Soma(intL, x0, y0, x1, y1) / n;
                // Variance is E[L²] − E[L]² over the quadrant.
                var variancia = (double)Soma(intQ, x0, y0, x1, y1) / n - media * media;
                // The strict comparison keeps the earlier quadrant on ties.
                if (variancia >= melhor) continue;
                melhor = variancia;
                r0 = (float)(Soma(intR, x0, y0, x1, y1) / (double)n);
                g0 = (float)(Soma(intG, x0, y0, x1, y1) / (double)n);
                b0 = (float)(Soma(intB, x0, y0, x1, y1) / (double)n);
            }
            var i = y * largura + x;
            outR[i] = r0; outG[i] = g0; outB[i] = b0;
        }
        // Output goes to separate buffers, so every pixel's choice reads from the sums of the
        // unfiltered image.
        img.R = outR; img.G = outG; img.B = outB;
    }

    /// <summary>Ruído determinista por índice, usado em texturas e detalhes.</summary>
    internal static float Ruido(int i)
    {
        // An integer hash of the index, mapped to [0,1]; the same index always gives the same
        // value, so texture stays fixed to pixel position.
        var h = unchecked((uint)(i * 747796405 + -1403630843));
        h = (h ^ (h >> ((int)(h >> 28) + 4))) * 277803737u;
        return ((h >> 22) ^ h) / (float)uint.MaxValue;
    }
}

/// <summary>Raster RGB em float para efeitos que misturam canais e operam perto de bordas.</summary>
internal sealed class Pixels
{
    /// <summary>Vermelho por pixel.</summary>
    public float[] R = [];

    /// <summary>Verde por pixel.</summary>
    public float[] G = [];

    /// <summary>Azul por pixel.</summary>
    public float[] B = [];

    /// <summary>Largura em pixels.</summary>
    public int W;

    /// <summary>Altura em pixels.</summary>
    public int H;

    /// <summary>Maior dimensão, usada para calibrar raios por resolução.</summary>
    public int L => Math.Max(W, H);

    /// <summary>Extrai o raster usado pelos efeitos aceitando RGBA e BGRA.</summary>
    public static Pixels De(SKBitmap bitmap)
    {
        var img = new Pixels { W = bitmap.Width, H = bitmap.Height };
        var quantidade = img.W * img.H;
        img.R = new float[quantidade];
        img.G = new float[quantidade];
        img.B = new float[quantidade];
        var span = bitmap.GetPixelSpan();
        // Any colour type other than Bgra8888 is read in RGBA order.
        var bgra = bitmap.ColorType == SKColorType.Bgra8888;
        for (var i = 0; i < quantidade; i++)
        {
            // Assumes contiguous 4-byte pixels with no row padding; alpha is ignored.
            var p = i * 4;
            img.R[i] = span[p + (bgra ? 2 : 0)];
            img.G[i] = span[p + 1];
            img.B[i] = span[p + (bgra ? 0 : 2)];
        }
        return img;
    }

    /// <summary>Guarda o resultado em RGBA premultiplicado para PNG, email e histórico.</summary>
    public SKBitmap ParaBitmap()
    {
        var saida = new SKBitmap(new SKImageInfo(W, H, SKColorType.Rgba8888, SKAlphaType.Premul));
        EscreverEm(saida);
        return saida;
    }

    /// <summary>Reutiliza o buffer da saída para reduzir custo depois de muitos efeitos.</summary>
    public void EscreverEm(SKBitmap bitmap)
    {
        // Throws unless the bitmap matches this raster's size and is Rgba8888.
        if (bitmap.Width != W || bitmap.Height != H || bitmap.ColorType != SKColorType.Rgba8888)
            throw new ArgumentException("O bitmap precisa ser RGBA do mesmo tamanho.", nameof(bitmap));
        var bytes = new byte[W * H * 4];
        for (var i = 0; i < R.Length; i++)
        {
            var p = i * 4;
            bytes[p] = Byte(R[i]);
            bytes[p + 1] = Byte(G[i]);
            bytes[p + 2] = Byte(B[i]);
            // Alpha is always 255, so premultiplied and straight values coincide.
            bytes[p + 3] = 255;
        }
        // The copy fills W·H·4 bytes from the pixel pointer, matching a bitmap whose rows are
        // exactly W·4 bytes.
        Marshal.Copy(bytes, 0, bitmap.GetPixels(), bytes.Length);
        bitmap.NotifyPixelsChanged();
    }

    /// <summary>Luminância com pesos de vídeo digital, mais alinhada ao olho que a média simples.</summary>
    public float Luminancia(int i) => R[i] * .299f + G[i] * .587f + B[i] * .114f;

    /// <summary>Define RGB sem recriar vetores nos efeitos por pixel.</summary>
    public void Definir(int i, float r, float g, float b)
    {
        R[i] = r; G[i] = g; B[i] = b;
    }

    /// <summary>Escurece pixels em operações baratas usadas como contorno.</summary>
    public void Multiplicar(int i, float f)
    {
        R[i] *= f; G[i] *= f; B[i] *= f;
    }

    /// <summary>
    /// Rounds to nearest even, then clamps: 127.5 gives 128, 126.5 gives 126, −3.2 gives 0 and 300
    /// gives 255.
    /// </summary>
    static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v), 0, 255);
}
