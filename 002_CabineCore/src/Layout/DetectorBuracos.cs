/*
 * Finds the transparent regions of a frame through a mask, built by MascaraTransparente, where
 * true means alpha below 128. Detectar flood-fills every 4-connected transparent region, drops
 * those under a minimum share of the image and returns bounding boxes in reading order via
 * OrdenarLeitura. AjustarAoRecorte grows a given box to the whole regions it touches, and
 * TemTransparencia only asks whether any pixel is transparent. Each call builds its own mask, so
 * nothing is shared between calls.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>
/// Acha, numa imagem PNG com buracos transparentes, as regiões ONDE VAI FOTO
/// e devolve essas regiões numa ORDEM DEFINIDA.
///
/// Regra: de cima pra baixo, esquerda pra direita, com tolerância vertical de 5% da altura da
/// imagem pra linhas "quase" mesma altura não alternarem.
/// </summary>
public static class DetectorBuracos
{
    /// <summary>Limite de alfa que o detector considera transparente.</summary>
    public const byte LimiteAlfa = 128;   // < 128 = transparente

    /// <summary>True se há pelo menos um pixel transparente — sinal de arte com moldura válida.</summary>
    public static bool TemTransparencia(SKBitmap arte)
        {
            // The full mask is built before the scan, which stops at the first transparent pixel.
            foreach (var transparente in MascaraTransparente(arte))
                if (transparente)
                    return true;
            return false;
        }

    /// <summary>
    /// Ajusta a caixa às áreas transparentes que ela toca: amostra a caixa a cada 4 px, percorre
    /// cada região transparente encontrada e devolve o bounding delas. Null se a caixa não toca
    /// nenhum pixel transparente.
    /// </summary>
    public static Retangulo? AjustarAoRecorte(SKBitmap arte, Retangulo caixa)
    {
        int w = arte.Width;
        int h = arte.Height;
        // visitado marks pixels already pushed; because a pixel is marked when pushed, each one is pushed
        // at most once, so a stack of w*h entries can't overflow.
        var mascara = MascaraTransparente(arte);
        var visitado = new bool[w * h];
        var pilha = new int[w * h];

        // Limites da caixa, recortados à imagem.
        int x0 = Math.Max(0, caixa.X);
        int y0 = Math.Max(0, caixa.Y);
        // Bounds are clamped to the image, so a box that lies partly outside samples only its
        // inner part.
        int x1 = Math.Min(w - 1, caixa.X + caixa.Largura);
        int y1 = Math.Min(h - 1, caixa.Y + caixa.Altura);

        int minX = w, minY = h, maxX = -1, maxY = -1;
        bool achou = false;

        // Only every 4th row and column inside the box is sampled, so a region narrower than 4 px
        // that falls between sample points is missed; once a sample hits a region, the fill
        // follows it beyond the box edges.
        for (int y = y0; y <= y1; y += 4)
        {
            int rowOffset = y * w;
            for (int x = x0; x <= x1; x += 4)
            {
                int start = rowOffset + x;
                // Skipping visited pixels keeps a region hit by several samples from being walked
                // again.
                if (visitado[start] || !mascara[start]) continue;

                // Percorre esta região transparente e amplia o bounding.
                achou = true;
                int top = 0;
                pilha[top++] = start;
                visitado[start] = true;

                while (top > 0)
                {
                    int p = pilha[--top];
                    int px = p % w;
                    int py = p / w;

                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;

                    // −1 stands for no neighbour at the image edge, so a pixel in the last column
                    // does not link to the first column of the next row.
                    int left = px > 0 ? p - 1 : -1;
                    int right = px < w - 1 ? p + 1 : -1;
                    int up = py > 0 ? p - w : -1;
                    int down = py < h - 1 ? p + w : -1;

                    if (left >= 0 && !visitado[left] && mascara[left]) { visitado[left] = true; pilha[top++] = left; }
                    if (right >= 0 && !visitado[right] && mascara[right]) { visitado[right] = true; pilha[top++] = right; }
                    if (up >= 0 && !visitado[up] && mascara[up]) { visitado[up] = true; pilha[top++] = up; }
                    if (down >= 0 && !visitado[down] && mascara[down]) { visitado[down] = true; pilha[top++] = down; }
                }
            }
        }

        if (!achou) return null;
        // Bounds are inclusive, so minX 10 and maxX 19 give a width of 10.
        return new Retangulo(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>Encontra os buracos transparentes de uma folha PNG, na ordem de leitura.</summary>
    /// <param name="areaMinima">Descarta ruído. Buraco menor que isso não conta como área de foto.</param>
    public static List<Retangulo> Detectar(SKBitmap arte, double areaMinima = 0.01)
    {
        int w = arte.Width, h = arte.Height;
        bool[] mascara = MascaraTransparente(arte);
        int[] rotulo = new int[w * h];
        int[] pilha = new int[w * h];
        // areaMinima is a share of the image: 0.01 on 1200 × 1800 drops regions under 21600 px.
        long areaMinPx = (long)Math.Ceiling(areaMinima * w * h);
        var buracos = new List<Retangulo>();
        int proximoRotulo = 0;

        // Labels start at 1 because 0 in rotulo means not yet visited.
        for (int i = 0; i < mascara.Length; i++)
        {
            if (!mascara[i] || rotulo[i] != 0) continue;

            int rotuloAtual = ++proximoRotulo;
            int topo = 0;
            // Empilha um vizinho transparente ainda sem rótulo.
            void Empilhar(int indice)
            {
                if (mascara[indice] && rotulo[indice] == 0)
                {
                    rotulo[indice] = rotuloAtual;
                    pilha[topo++] = indice;
                }
            }

            pilha[topo++] = i;
            rotulo[i] = rotuloAtual;

            long area = 0;
            int minX = w, minY = h, maxX = -1, maxY = -1;

            while (topo > 0)
            {
                int p = pilha[--topo];
                int px = p % w;
                int py = p / w;

                area++;
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;

                if (px > 0) Empilhar(p - 1);
                if (px < w - 1) Empilhar(p + 1);
                if (py > 0) Empilhar(p - w);
                if (py < h - 1) Empilhar(p + w);
            }

            // A small region keeps its labels, so its pixels are not walked again, but it adds no
            // box.
            if (area < areaMinPx) continue;

            buracos.Add(new Retangulo(minX, minY, maxX - minX + 1, maxY - minY + 1));
        }

        return OrdenarLeitura(buracos, h);
    }

    /// <summary>
    /// Ordena buracos na ordem de leitura: de cima pra baixo como faixas; dentro de cada
    /// faixa da esquerda pra direita. Tolerância vertical = 5% da altura da imagem.
    /// </summary>
    public static List<Retangulo> OrdenarLeitura(List<Retangulo> buracos, int alturaArte)
    {
        // Y is divided by 5% of the height and rounded to a band number, and X orders the holes
        // within a band. At height 1800 the tolerance is 90: Y 100 and Y 120 both give band 1 and
        // sort by X, while Y 130 (1.44) and Y 140 (1.56) land in bands 1 and 2. Ties round to
        // even, so Y 45 gives band 0 and Y 135 gives band 2.
        double tolerancia = alturaArte * 0.05;
        return buracos
            .OrderBy(b => Math.Round(b.Y / tolerancia, MidpointRounding.ToEven))
            .ThenBy(b => b.X)
            .ToList();
    }

    private static bool[] MascaraTransparente(SKBitmap arte)
    {
        SKBitmap? convertida = null;
        try
        {
            SKBitmap bitmap = arte;
            // RGBA and BGRA both keep alpha in the fourth byte of each pixel; any other type is
            // copied to RGBA8888 first so the same offset holds.
            if (arte.ColorType is not SKColorType.Rgba8888 and not SKColorType.Bgra8888)
            {
                convertida = arte.Copy(SKColorType.Rgba8888)
                    ?? throw new InvalidOperationException("Não foi possível ler os pixels da arte.");
                bitmap = convertida;
            }

            int w = bitmap.Width;
            int h = bitmap.Height;
            // Rows are addressed by RowBytes, which may exceed w × 4 when rows are padded.
            int rowBytes = bitmap.RowBytes;
            var pixels = bitmap.GetPixelSpan();
            var mascara = new bool[w * h];

            for (int y = 0; y < h; y++)
            {
                int rowPixels = y * rowBytes;
                int maskRowPixels = y * w;
                for (int x = 0; x < w; x++)
                    mascara[maskRowPixels + x] = pixels[rowPixels + (x * 4) + 3] < LimiteAlfa;
            }

            return mascara;
        }
        finally
        {
            // Only the conversion copy is disposed, and the caller's bitmap is left as it was.
            convertida?.Dispose();
        }
    }
}
