// Guided filter (He et al., 2013), filtro aresta-preservando na resolução de trabalho.
namespace Cabine.Core.Efeitos;

/// <summary>Filtro guiado usado para suavizar a máscara sem ignorar os contornos da foto.</summary>
internal static class FiltroGuiado
{
    /// <summary>Refina a máscara usando a foto como guia visual.</summary>
    public static float[] Aplicar(float[] mascara, float[] guia, int w, int h, int raio, float eps = .001f)
    {
        // Subamostragem 2×: converte custo por pixel em custo por área, sem perda perceptível
        var ws = Math.Max(1, w / 2); var hs = Math.Max(1, h / 2);
        // The guide is scaled to 0–1 while it is halved, so eps is measured against variance in
        // normalized intensity.
        var I = Reduzir(guia, w, h, ws, hs, 1f / 255);
        var p = Reduzir(mascara, w, h, ws, hs, 1);
        // The radius is halved to cover the same image area at half resolution.
        var r = Math.Max(1, raio / 2);
        var mediaI = Caixa(I, ws, hs, r);
        var mediaP = Caixa(p, ws, hs, r);
        var ii = new float[I.Length]; var ip = new float[I.Length];
        for (var i = 0; i < I.Length; i++) { ii[i] = I[i] * I[i]; ip[i] = I[i] * p[i]; }
        var varI = Caixa(ii, ws, hs, r);
        var cov = Caixa(ip, ws, hs, r);
        var a = new float[I.Length]; var b = new float[I.Length];
        for (var i = 0; i < I.Length; i++)
        {
            var variancia = varI[i] - mediaI[i] * mediaI[i];
            var covariancia = cov[i] - mediaI[i] * mediaP[i];
            // Where the guide is flat (variance much below eps), a approaches 0 and the output
            // becomes the local mask mean; at strong guide edges the mask follows the guide.
            a[i] = covariancia / (variancia + eps);
            b[i] = mediaP[i] - a[i] * mediaI[i];
        }
        // Coefficients are averaged over every window covering a pixel, then bilinearly enlarged
        // to full size.
        var mediaA = Ampliar(Caixa(a, ws, hs, r), ws, hs, w, h);
        var mediaB = Ampliar(Caixa(b, ws, hs, r), ws, hs, w, h);
        var saida = new float[w * h];
        for (var i = 0; i < saida.Length; i++)
            saida[i] = Math.Clamp(mediaA[i] * guia[i] / 255 + mediaB[i], 0, 1);
        return saida;
    }

    static float[] Reduzir(float[] o, int w, int h, int ws, int hs, float escala)
    {
        var r = new float[ws * hs];
        var fx = (float)w / ws; var fy = (float)h / hs;
        for (var y = 0; y < hs; y++)
        {
            var y0 = (int)(y * fy); var y1 = Math.Min(h - 1, y0 + 1);
            for (var x = 0; x < ws; x++)
            {
                var x0 = (int)(x * fx); var x1 = Math.Min(w - 1, x0 + 1);
                // Averages a 2×2 block starting at floor(x·fx), clamping the second sample at the
                // last row or column.
                r[y * ws + x] = (o[y0 * w + x0] + o[y0 * w + x1] + o[y1 * w + x0] + o[y1 * w + x1]) * .25f * escala;
            }
        }
        return r;
    }

    static float[] Ampliar(float[] o, int ws, int hs, int w, int h)
    {
        var r = new float[w * h];
        // Maps the first and last pixels onto each other; for w=1600 and ws=800, fx = 799/1599 ≈
        // 0.4997.
        var fx = (float)(ws - 1) / Math.Max(1, w - 1); var fy = (float)(hs - 1) / Math.Max(1, h - 1);
        for (var y = 0; y < h; y++)
        {
            var sy = y * fy; var y0 = (int)sy; var y1 = Math.Min(hs - 1, y0 + 1); var tY = sy - y0;
            for (var x = 0; x < w; x++)
            {
                var sx = x * fx; var x0 = (int)sx; var x1 = Math.Min(ws - 1, x0 + 1); var tX = sx - x0;
                var top = o[y0 * ws + x0] + (o[y0 * ws + x1] - o[y0 * ws + x0]) * tX;
                var bottom = o[y1 * ws + x0] + (o[y1 * ws + x1] - o[y1 * ws + x0]) * tX;
                r[y * w + x] = top + (bottom - top) * tY;
            }
        }
        return r;
    }

    /// <summary>Média por caixa com somas deslizantes, normalizada pelas amostras dentro da imagem nas bordas.</summary>
    static float[] Caixa(float[] o, int w, int h, int r)
    {
        var horizontal = new float[o.Length]; var saida = new float[o.Length];
        for (var y = 0; y < h; y++)
        {
            var baseY = y * w; double soma = 0;
            // Starting at −r−1 fills the window before the first output. Unlike Borrar, each
            // output is divided by the samples inside the image: r=2 at x=0 gives count 3.
            for (var x = -r - 1; x < w; x++)
            {
                var entrada = x + r;
                if (entrada >= 0 && entrada <= w - 1) soma += o[baseY + entrada];
                var sai = x - r - 1;
                if (sai >= 0) soma -= o[baseY + sai];
                if (x >= 0)
                {
                    var count = Math.Min(w - 1, x + r) - Math.Max(0, x - r) + 1;
                    horizontal[baseY + x] = (float)(soma / count);
                }
            }
        }
        for (var x = 0; x < w; x++)
        {
            double soma = 0;
            for (var y = -r - 1; y < h; y++)
            {
                var entrada = y + r;
                if (entrada >= 0 && entrada <= h - 1) soma += horizontal[entrada * w + x];
                var sai = y - r - 1;
                if (sai >= 0) soma -= horizontal[sai * w + x];
                if (y >= 0)
                {
                    var count = Math.Min(h - 1, y + r) - Math.Max(0, y - r) + 1;
                    saida[y * w + x] = (float)(soma / count);
                }
            }
        }
        return saida;
    }
}
