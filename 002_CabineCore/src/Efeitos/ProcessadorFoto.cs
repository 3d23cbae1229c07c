/*
 * Applies the booth effects to one photo in a fixed order. First the AI mask is computed when
 * enabled. Then the background is keyed, composed or blended, skin is smoothed, and an artistic
 * style comes last. Every later step reuses the same per-pixel mask, so the mask must hold one
 * value per pixel of the working bitmap. Most steps unpack the bitmap into per-channel float
 * arrays through Pixels, change them, and write them back into the same bitmap.
 */
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>
/// Aplica os filtros escolhidos pelo cliente na foto (fundos, tela verde, estilos
/// artísticos), usando a máscara de pessoas da IA quando disponível.
/// </summary>
public static class ProcessadorFoto
{
    public static SKBitmap Processar(SKBitmap foto, OpcoesEfeitos opcoes, SegmentadorPessoas? ia)
    {
        // A composição roda em resolução reduzida.
        SKBitmap trabalho = EfeitosArtisticos.Reduzir(foto, 1800);
        // The working bitmap is disposed here if any step throws and is handed to the caller on
        // success, so the caller owns the returned bitmap.
        try
        {
            float[]? m = null;
            // A null segmenter or a thrown exception both leave the mask null. The photo then gets
            // no mask-based background change, and PeleSuave falls back to skin color alone.
            if (opcoes.UsaIa)
                try { m = ia?.Mascara(trabalho); }
                catch (Exception ex) { Infra.Log.Aviso("A IA de pessoas falhou; a foto segue sem troca de fundo.", ex); }

            if (opcoes.Fundo == ModoFundo.TelaVerde)
            {
                // When the key gives null, for example because no background image was found, the
                // AI mask is kept. Otherwise its result replaces the mask for the skin and
                // artistic steps.
                m = TrocarTelaVerde(trabalho, opcoes, m) ?? m;
            }
            else if (m is not null && opcoes.Fundo != ModoFundo.Original)
            {
                using SKBitmap? fundo = CriarFundo(trabalho, opcoes);
                // Trocar uses the realistic composition, while Desfocar and PretoBranco are a
                // plain mask blend with a blurred or gray copy of the photo. With a null mask
                // nothing changes here.
                if (fundo is not null && opcoes.Fundo == ModoFundo.Trocar)
                    ComporNatural(trabalho, fundo, m);
                else if (fundo is not null)
                    Misturar(trabalho, fundo, m);
            }

            if (opcoes.PeleSuave)
                PeleSuave(trabalho, m);

            if (opcoes.Artistico != EfeitoArtistico.Nenhum)
            {
                // The old bitmap is disposed only after the assignment. If Aplicar throws,
                // trabalho still points to it and the catch disposes it.
                SKBitmap antes = trabalho;
                trabalho = EfeitosArtisticos.Aplicar(antes, opcoes.Artistico, m);
                antes.Dispose();
            }

            return trabalho;
        }
        catch
        {
            trabalho.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Tela verde: a pessoa sobre um fundo chapado (verde ou azul) é recortada e posta
    /// sobre o fundo escolhido.
    /// </summary>
    private static float[]? TrocarTelaVerde(SKBitmap foto, OpcoesEfeitos opcoes, float[]? mascaraIa)
    {
        using SKBitmap? fundo = CriarFundo(foto, opcoes);
        // With no usable background image there is nothing to key onto. Null tells the caller to
        // keep its own mask.
        if (fundo is null)
            return null;

        OpcoesTelaVerde ajustes = opcoes.AjustesTelaVerde;
        // The AI mask reaches the key only when LimparComIa asks for it.
        return ChromaKey.Aplicar(foto, fundo, ajustes, ajustes.LimparComIa ? mascaraIa : null);
    }

    private static SKBitmap? CriarFundo(SKBitmap foto, OpcoesEfeitos opcoes)
    {
        // Every bitmap returned here has the photo's size, so the later loops index photo,
        // background and mask with the same index.
        switch (opcoes.Fundo)
        {
            case ModoFundo.Trocar:
            case ModoFundo.TelaVerde:
                // A blank path or a missing file gives no background, and the caller then skips
                // the change.
                if (string.IsNullOrWhiteSpace(opcoes.ImagemFundo)
                    || !File.Exists(opcoes.ImagemFundo))
                    return null;
                string versao = BibliotecaFundos.VersaoParaFoto(
                    opcoes.ImagemFundo, foto.Width, foto.Height);
                // The opened image is scaled to cover the photo and then disposed. A file that
                // fails to open gives null.
                using (SKBitmap? bruto = Layout.Imagens.AbrirArquivo(versao))
                    return bruto is null ? null : Cobrir(bruto, foto.Width, foto.Height);

            case ModoFundo.Desfocar:
                Pixels desfoco = Pixels.De(foto);
                // The blur radius follows the larger side: 1800 pixels gives about 16.4.
                float raio = Math.Max(foto.Width, foto.Height) / 110f;
                desfoco.R = EfeitosArtisticos.Borrar(desfoco.R, desfoco.W, desfoco.H, raio);
                desfoco.G = EfeitosArtisticos.Borrar(desfoco.G, desfoco.W, desfoco.H, raio);
                desfoco.B = EfeitosArtisticos.Borrar(desfoco.B, desfoco.W, desfoco.H, raio);
                return desfoco.ParaBitmap();

            case ModoFundo.PretoBranco:
                Pixels pb = Pixels.De(foto);
                for (int i = 0; i < pb.R.Length; i++)
                {
                    // Putting the same luminance in all three channels gives a gray copy of the
                    // photo.
                    float y = pb.Luminancia(i);
                    pb.Definir(i, y, y, y);
                }
                return pb.ParaBitmap();

            // Original and any other mode produce no background.
            default:
                return null;
        }
    }

    /// <summary>Preenche o fundo cobrindo a área e cortando o excedente ao centro.</summary>
    internal static SKBitmap Cobrir(SKBitmap imagem, int largura, int altura)
    {
        var destino = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(destino);
        using SKImage origem = SKImage.FromBitmap(imagem);
        // Taking the larger ratio makes the image cover the whole area, and the overflow is split
        // evenly. Example: 1000x500 into 1800x1200 gives max(1.8, 2.4) = 2.4, so a 2400x1200 image
        // is drawn at x = -300 and 300 pixels are cut from each side.
        float escala = Math.Max((float)largura / imagem.Width, (float)altura / imagem.Height);
        float w = imagem.Width * escala, h = imagem.Height * escala;
        // White only shows where the drawn image leaves a gap.
        canvas.Clear(SKColors.White);
        canvas.DrawImage(origem, SKRect.Create((largura - w) / 2f, (altura - h) / 2f, w, h),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
        canvas.Flush();
        return destino;
    }

    /// <summary>
    /// Compõe o novo fundo de forma realista: a borda da pessoa recebe a cor interna dela
    /// (sem a cor do fundo antigo), a cor e o contraste da pessoa se aproximam dos do fundo
    /// novo, e a mistura final segue a máscara.
    /// </summary>
    private static void ComporNatural(SKBitmap foto, SKBitmap fundoNovo, float[] m)
    {
        // All steps work on float copies, and the photo is written only once at the end. The
        // background bitmap itself is not modified.
        Pixels p = Pixels.De(foto);
        Pixels f = Pixels.De(fundoNovo);
        int w = p.W, h = p.H;
        int maior = Math.Max(w, h);

        // Um leve desfoque no fundo novo, para não ficar mais nítido que a pessoa.
        float sigmaFundo = maior / 900f;
        f.R = EfeitosArtisticos.Borrar(f.R, w, h, sigmaFundo);
        f.G = EfeitosArtisticos.Borrar(f.G, w, h, sigmaFundo);
        f.B = EfeitosArtisticos.Borrar(f.B, w, h, sigmaFundo);

        // Cor interna da pessoa: média borrada ponderada pela máscara.
        float sigmaBorda = maior / 220f;
        float[] mBorrada = EfeitosArtisticos.Borrar(m, w, h, sigmaBorda);
        // This is a normalized blur. Blurring channel times mask and dividing by the blurred mask
        // averages only person pixels, so edge pixels get the color of the person nearby. Where
        // the blurred mask is 0.02 or less, the pixel keeps its own value instead of dividing by
        // nearly zero.
        float[] Interna(float[] canal) {
            float[] ponderado = new float[canal.Length];
            for (int i = 0; i < canal.Length; i++) ponderado[i] = canal[i] * m[i];
            float[] numerador = EfeitosArtisticos.Borrar(ponderado, w, h, sigmaBorda);
            for (int i = 0; i < numerador.Length; i++)
                numerador[i] = mBorrada[i] > 0.02f ? numerador[i] / mBorrada[i] : canal[i];
            return numerador;
        }
        float[] internaR = Interna(p.R), internaG = Interna(p.G), internaB = Interna(p.B);

        // 1) Onde a máscara não é plena, a cor da foto dá lugar à cor interna da pessoa.
        for (int i = 0; i < m.Length; i++)
        {
            // This is a smoothstep over the mask above 0.55. A mask of 0.55 or less takes the
            // interior color fully, 1 keeps the photo, and 0.775 gives v = 0.5, an even mix.
            float v = Math.Clamp((m[i] - 0.55f) / 0.45f, 0f, 1f);
            v = v * v * (3f - 2f * v);
            p.Definir(i,
                internaR[i] + (p.R[i] - internaR[i]) * v,
                internaG[i] + (p.G[i] - internaG[i]) * v,
                internaB[i] + (p.B[i] - internaB[i]) * v);
        }

        // 2) Casa cor e contraste da pessoa com o fundo novo, traz um pouco da luz do fundo
        // para a borda e escurece levemente o fundo junto da pessoa.
        (float[] meiosOriginais, float[] variacoesOriginais) = Estatisticas(p, m, true);
        (float[] meiosNovos, float[] variacoesNovas) = Estatisticas(f, m, false);
        float[] ganhos = new float[3];
        float[] deltas = new float[3];
        for (int c = 0; c < 3; c++)
        {
            // Only a fraction of each difference is applied. Example: person mean 100 and
            // background mean 150 give a shift of 11. Deviations of 40 and 60 give a gain of 1 +
            // 0.5 × 0.12 = 1.06.
            deltas[c] = (meiosNovos[c] - meiosOriginais[c]) * 0.22f;
            ganhos[c] = 1f + (variacoesNovas[c] / Math.Max(1f, variacoesOriginais[c]) - 1f) * 0.12f;
        }
        float[][] novosBorrados =
        {
            EfeitosArtisticos.Borrar(f.R, w, h, maior / 60f),
            EfeitosArtisticos.Borrar(f.G, w, h, maior / 60f),
            EfeitosArtisticos.Borrar(f.B, w, h, maior / 60f)
        };
        // fundoAlto is high inside the person only near the edge, where up to 30% of the widely
        // blurred background color is mixed in. fundoBaixo spreads the mask far out, so background
        // near the person is darkened by up to 22%.
        float[] ausenciaPessoa = new float[m.Length]; for (int i = 0; i < ausenciaPessoa.Length; i++) ausenciaPessoa[i] = 1f - m[i];
        float[] fundoAlto = EfeitosArtisticos.Borrar(ausenciaPessoa, w, h, maior / 250f), fundoBaixo = EfeitosArtisticos.Borrar(m, w, h, maior / 45f);
        for (int i = 0; i < m.Length; i++)
        {
            float r = (p.R[i] - meiosOriginais[0]) * ganhos[0] + meiosOriginais[0] + deltas[0];
            float g = (p.G[i] - meiosOriginais[1]) * ganhos[1] + meiosOriginais[1] + deltas[1];
            float az = (p.B[i] - meiosOriginais[2]) * ganhos[2] + meiosOriginais[2] + deltas[2];
            float alto = Math.Clamp(fundoAlto[i], 0f, 1f) * 0.3f;
            r += (novosBorrados[0][i] - r) * alto;
            g += (novosBorrados[1][i] - g) * alto;
            az += (novosBorrados[2][i] - az) * alto;
            float baixo = 1f - Math.Clamp(fundoBaixo[i], 0f, 1f) * 0.22f;
            // The mask blends the darkened background toward the adjusted person: 0 gives only
            // background, 1 only person.
            float frente = m[i];
            p.Definir(i,
                f.R[i] * baixo + (r - f.R[i] * baixo) * frente,
                f.G[i] * baixo + (g - f.G[i] * baixo) * frente,
                f.B[i] * baixo + (az - f.B[i] * baixo) * frente);
        }

        Copiar(p, foto);
    }

    /// <summary>
    /// With pessoa true, only pixels whose mask is above 0.6 count. With false, the mask is
    /// ignored.
    /// </summary>
    private static (float[] media, float[] desvio) Estatisticas(Pixels img, float[] m, bool pessoa)
    {
        var sum = new double[3];
        var square = new double[3];
        double n = 0;
        // Only every third pixel is sampled, to cut the work.
        for (int i = 0; i < img.R.Length; i += 3)
        {
            if (pessoa && m[i] <= 0.6f)
                continue;
            n++;
            sum[0] += img.R[i];
            sum[1] += img.G[i];
            sum[2] += img.B[i];
            square[0] += img.R[i] * img.R[i];
            square[1] += img.G[i] * img.G[i];
            square[2] += img.B[i] * img.B[i];
        }
        var media = new float[3];
        var desvio = new float[3];
        for (int c = 0; c < 3; c++)
        {
            double mu = n > 0 ? sum[c] / n : 128;
            media[c] = (float)mu;
            // The second value is a square root, so it is the standard deviation, floored at 1.
            // With no counted pixels the mean is 128 and the deviation 1.
            desvio[c] = (float)Math.Sqrt(Math.Max(1, (n > 0 ? square[c] / n : 0) - mu * mu));
        }
        return (media, desvio);
    }

    /// <summary>Mistura a foto com o fundo na proporção da máscara.</summary>
    private static void Misturar(SKBitmap foto, SKBitmap fundo, float[] mascara)
    {
        Pixels p = Pixels.De(foto);
        Pixels f = Pixels.De(fundo);
        // The mask needs one value per pixel. A mask of 1 keeps the photo, 0 takes the background,
        // and 0.5 is an even mix.
        for (int i = 0; i < p.R.Length; i++)
        {
            float k = mascara[i];
            p.Definir(i,
                f.R[i] + (p.R[i] - f.R[i]) * k,
                f.G[i] + (p.G[i] - f.G[i]) * k,
                f.B[i] + (p.B[i] - f.B[i]) * k);
        }
        Copiar(p, foto);
    }

    /// <summary>
    /// Suaviza a pele: desfoca a foto e deixa o desfoque valer só na pele (cor de pele em
    /// YCbCr mais a máscara da IA, para não borrar roupa nem fundo de mesma cor).
    /// </summary>
    private static void PeleSuave(SKBitmap foto, float[]? pessoas)
    {
        Pixels p = Pixels.De(foto);
        // The blur follows the photo size: 1800 pixels gives sigma 3.6.
        float sigma = Math.Max(foto.Width, foto.Height) / 500f;
        float[] br = EfeitosArtisticos.Borrar(p.R, p.W, p.H, sigma);
        float[] bg = EfeitosArtisticos.Borrar(p.G, p.W, p.H, sigma);
        float[] bb = EfeitosArtisticos.Borrar(p.B, p.W, p.H, sigma);

        var pele = new float[p.R.Length];
        for (int i = 0; i < pele.Length; i++)
        {
            float Cb = 128f - 0.168736f * p.R[i] - 0.331264f * p.G[i] + 0.5f * p.B[i];
            float Cr = 128f + 0.5f * p.R[i] - 0.418688f * p.G[i] - 0.081312f * p.B[i];
            // A pixel counts as skin only when both Cb and Cr fall inside the fixed box. The AI
            // mask then limits skin to people; without a mask, color alone decides.
            float ok = (Cb > 77 && Cb < 127 && Cr > 133 && Cr < 173) ? 1f : 0f;
            pele[i] = ok * (pessoas is not null ? pessoas[i] : 1f);
        }
        // Blurring the skin weight at twice the sigma softens its hard 0/1 edges so no seam shows.
        pele = EfeitosArtisticos.Borrar(pele, p.W, p.H, sigma * 2f);

        for (int i = 0; i < pele.Length; i++)
        {
            // Full skin takes 65% of the blurred color and is brightened by 4%. Pixels with zero
            // weight are left unchanged.
            float k = pele[i] * 0.65f;
            p.Definir(i,
                (p.R[i] + (br[i] - p.R[i]) * k) * (1f + 0.04f * pele[i]),
                (p.G[i] + (bg[i] - p.G[i]) * k) * (1f + 0.04f * pele[i]),
                (p.B[i] + (bb[i] - p.B[i]) * k) * (1f + 0.04f * pele[i]));
        }
        Copiar(p, foto);
    }

    /// <summary>Devolve os pixels ao bitmap.</summary>
    private static void Copiar(Pixels p, SKBitmap destino) => p.EscreverEm(destino);
}
