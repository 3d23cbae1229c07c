/*
 * Replaces a coloured backdrop in a photo with another picture by working on per-channel float
 * arrays. In Aplicar, Recortar first picks the screen's dominant channel and measures how strongly
 * that channel dominates. It then marks screen pixels, builds a smooth per-pixel estimate of the
 * screen colour (the plate) and derives an alpha matte, which is firmed at edges, aligned to the
 * photo's grey levels and optionally limited by a person mask. Compor then unmixes each pixel
 * against the plate and blends it over the blurred new background, writing into the arrays that
 * EscreverEm copies back. Previa runs this on a copy, and CorDoPonto and CorDeTela support picking
 * the screen colour.
 */
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>Tira o fundo de tela verde/azul de uma foto e troca pelo fundo escolhido — o
/// "Chroma Key" do estúdio.</summary>
/// <remarks>Nada mais é que matemática sobre os pixels:
/// 1. Placa: a cor da tela estimada por pedaço, a partir dos pixels marcados como tela, ponderada
///    pelo quanto cada um destoa e espalhada em várias escalas para cobrir onde a tela não aparece.
/// 2. Matte: quanto mais "verde" o pixel é comparado com a placa ali, mais transparente.
/// 3. Borda: o reflexo da tela na borda é firmado, o contorno é alinhado à luz da foto e, quando
///    vem, a máscara da IA de pessoas apaga o que não é sujeito.
/// 4. Composição: o fundo novo vai por baixo, com o verde que vaza na borda tirado.</remarks>
public static class ChromaKey
{
    /// <summary>Aplica o chroma key: devolve o alfa do sujeito (1 = sujeito, 0 = tela) e escreve na
    /// própria foto a tela trocada pelo fundo. Devolve <c>null</c> quando não há tela bastante na
    /// foto. A foto e o fundo precisam ter o mesmo tamanho.</summary>
    public static float[]? Aplicar(SKBitmap foto, SKBitmap fundoNovo, OpcoesTelaVerde opcoes, float[]? pessoasIa = null)
    {
        // Compor walks photo, plate and background with one index over width × height, so the
        // sizes must match before any pixel work.
        if (fundoNovo.Width != foto.Width || fundoNovo.Height != foto.Height)
            throw new ArgumentException("O fundo novo precisa ter o tamanho da foto.", nameof(fundoNovo));

        var fotoPixels = Pixels.De(foto);
        var recorte = Recortar(fotoPixels, opcoes, pessoasIa);
        // Nothing has been written back yet, so a null result leaves the bitmap exactly as it
        // came.
        if (recorte is null) return null;

        var fundo = Pixels.De(fundoNovo);
        // Compor reassigns the background's channel arrays to blurred copies and writes the
        // composite into fotoPixels' own channel arrays; the bitmap changes only on the next line.
        Compor(fotoPixels, fundo, recorte, opcoes);
        fotoPixels.EscreverEm(foto);
        // The returned array is the Recorte's own alpha, with values in 0–1 and the ends snapped
        // to exactly 0 and 1.
        return recorte.Alfa;
    }

    /// <summary>Uma cópia da foto com a tela trocada pelo <paramref name="imagemFundo"/> (coberto no
    /// tamanho da foto) ou, sem imagem, por um fundo neutro. <paramref name="ia"/>, quando vem e as
    /// opções pedem, separa o sujeito de algo verde no fundo. <paramref name="achouTela"/> diz se
    /// havia tela na foto.</summary>
    public static SKBitmap Previa(SKBitmap foto, string? imagemFundo, OpcoesTelaVerde opcoes,
        SegmentadorPessoas? ia, out bool achouTela)
    {
        achouTela = false;
        // The Rgba8888 copy is what gets keyed and returned, so the caller's photo is never
        // touched, and the copy comes back even if a later step throws.
        var previa = foto.Copy(SKColorType.Rgba8888);
        try
        {
            // The picture is opened only for a non-blank path to an existing file; otherwise the
            // neutral gradient is used.
            using var imagem = !string.IsNullOrWhiteSpace(imagemFundo) && File.Exists(imagemFundo!)
                ? Layout.Imagens.AbrirArquivo(imagemFundo!) : null;
            // Both branches are asked for the photo's width and height, which is what Aplicar's
            // size check requires.
            using var fundo = imagem is not null
                ? ProcessadorFoto.Cobrir(imagem, foto.Width, foto.Height)
                : FundoNeutro(foto.Width, foto.Height);
            float[]? pessoasIa = null;
            if (opcoes.LimparComIa && ia is not null)
            {
                // The mask is taken from the copy before Aplicar alters it; a failure is only
                // logged and the preview goes on without the mask.
                try { pessoasIa = ia.Mascara(previa); }
                catch (Exception ex) { Log.Aviso("A IA de pessoas falhou na prévia da tela verde.", ex); }
            }
            // True only when Aplicar found enough screen; any exception in this block leaves it
            // false.
            achouTela = Aplicar(previa, fundo, opcoes, pessoasIa) is not null;
        }
        catch (Exception ex) { Log.Aviso("Falha na prévia da tela verde.", ex); }
        return previa;
    }

    /// <summary>Degradê cinza-azulado no tamanho da foto — o que troca a tela quando não há imagem
    /// escolhida (ou ela sumiu).</summary>
    private static SKBitmap FundoNeutro(int largura, int altura)
    {
        // The vertical gradient runs from the lighter colour at the top to the darker one at the
        // bottom, and Clamp holds the end colours past the ends.
        var fundo = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(fundo);
        using var pincel = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, altura),
                [new SKColor(217, 222, 236), new SKColor(142, 151, 181)], SKShaderTileMode.Clamp),
        };
        canvas.DrawRect(0, 0, largura, altura, pincel);
        canvas.Flush();
        return fundo;
    }

    /// <summary>A cor, em <c>"#RRGGBB"</c> (maiúsculas), da média das cores num pedaço pequeno
    /// em volta do ponto clicado. O ponto vem em fração (0–1) da largura e altura.</summary>
    public static string CorDoPonto(SKBitmap foto, double x, double y)
    {
        // Fractions map to pixel columns and rows and are clamped, so x = 1.0 on a 1920-wide photo
        // gives 1920 → 1919, always inside the image.
        var cx = Math.Clamp((int)(x * foto.Width), 0, foto.Width - 1);
        var cy = Math.Clamp((int)(y * foto.Height), 0, foto.Height - 1);
        // The radius grows with the longest side: 1920×1080 gives 9, a window of up to 19×19 = 361
        // pixels; at edges the window is cut but always holds the centre, so n is never 0.
        var raio = Math.Max(2, Math.Max(foto.Width, foto.Height) / 200);
        long somaR = 0, somaG = 0, somaB = 0;
        int n = 0;
        for (var j = Math.Max(0, cy - raio); j <= Math.Min(foto.Height - 1, cy + raio); j++)
            for (var i = Math.Max(0, cx - raio); i <= Math.Min(foto.Width - 1, cx + raio); i++)
            {
                var c = foto.GetPixel(i, j);
                somaR += c.Red; somaG += c.Green; somaB += c.Blue;
                n++;
            }
        // Integer division truncates each average; each is at most 255, so X2 always gives exactly
        // two uppercase hex digits.
        return $"#{somaR / n:X2}{somaG / n:X2}{somaB / n:X2}";
    }

    /// <summary>Se a cor escolhida valida como o fundo verde — saturada o bastante para existir,
    /// com um dos canais dominando.</summary>
    public static bool CorDeTela(string? cor) => CorValida(cor) is not null;

    /// <summary>0 = vermelho, 1 = verde, 2 = azul — o canal onde a cor de fundo mais se destaca.</summary>
    internal static int Canal(OpcoesTelaVerde o) => o.Cor switch
    {
        CorTelaVerde.Azul => 2,
        CorTelaVerde.Escolhida => CorValida(o.CorEscolhida) is { } c
            ? (c.Green != Math.Max(c.Red, Math.Max(c.Green, c.Blue)) ? (c.Blue == Math.Max(c.Red, Math.Max(c.Green, c.Blue)) ? 2 : 0) : 1)
            : 1,
        _ => 1,
    };

    internal static SKColor? CorValida(string? texto)
    {
        // Blank or unparsable text gives null, which Canal treats as green.
        if (string.IsNullOrWhiteSpace(texto) || !SKColor.TryParse(texto, out var c)) return null;
        var hi = Math.Max(c.Red, Math.Max(c.Green, c.Blue));
        var lo = Math.Min(c.Red, Math.Min(c.Green, c.Blue));
        // The middle channel is the sum minus the largest and the smallest.
        var meio = c.Red + c.Green + c.Blue - hi - lo;
        // Example: R 48, G 192, B 64 gives hi 192, meio 64, (192 − 64)/192 ≈ 0.67 and is accepted;
        // a grey with equal channels scores 0, and any colour whose brightest channel is under 40
        // is rejected.
        return hi >= 40 && (hi - meio) / (float)hi >= 0.12f ? c : null;
    }

    /// <summary>O passo único: escolhe o canal da tela, mede quanto ela domina nos pixels, marca
    /// a tela, monta a placa e calcula o matte — primeiro uma passada rápida para tirar da marca o
    /// que está perto do sujeito, depois a placa de novo e o matte definitivo, com os ajustes de
    /// borda. Devolve <c>null</c> quando há tela de menos na foto.</summary>
    internal static Recorte? Recortar(Pixels p, OpcoesTelaVerde o, float[]? pessoasIa)
    {
        int w = p.W, h = p.H, n = w * h;
        var canal = Canal(o);
        // These are the Pixels' own channel arrays; pri is the screen channel and o1, o2 are the
        // other two in rotation.
        var chans = new[] { p.R, p.G, p.B };
        var pri = chans[canal];
        var o1 = chans[(canal + 1) % 3];
        var o2 = chans[(canal + 2) % 3];

        var excesso = new float[n];
        // Example: G 180, R 60, B 90 on a green screen gives 90; non-screen colours give zero or
        // negative values.
        for (var i = 0; i < n; i++)
            excesso[i] = pri[i] - Math.Max(o1[i], o2[i]);

        // Amostra — cerca de 250 mil pixels, pulando de passo em passo.
        var passo = Math.Max(1, (int)Math.Sqrt(n / 250_000.0));
        // The step is floor(√(n / 250000)) along the flat index: 1 below about a million pixels, 6
        // for 12 million.
        var lista = new List<float>();
        var visto = 0;
        for (var i = 0; i < n; i += passo)
        {
            visto++;
            // A sample counts as screen-like only with excess above 24 and a screen channel above
            // 40; what is stored is excess as a fraction of that channel.
            if (excesso[i] > 24f && pri[i] > 40f) lista.Add(excesso[i] / pri[i]);
        }
        // If fewer than 1.5% of the visited samples look like screen, there is no key and Aplicar
        // leaves the photo alone.
        if (lista.Count < visto * 0.015) return null;
        lista.Sort();
        // The 60th-percentile ratio stands as the screen's typical dominance.
        var dominanciaTela = lista[(int)(lista.Count * 0.6)];
        // A cor escolhida limita a dominância exigida, sem deixá-la abaixo de 0,15.
        if (o.Cor == CorTelaVerde.Escolhida && CorValida(o.CorEscolhida) is { } cor)
        {
            var c = new float[] { cor.Red, cor.Green, cor.Blue };
            var ex = c[canal] - Math.Max(c[(canal + 1) % 3], c[(canal + 2) % 3]);
            // Example: a chosen colour of R 48, G 192, B 64 caps dominance at (192 − 64)/192 ≈
            // 0.67, and the floor then lifts anything lower to 0.15.
            dominanciaTela = Math.Max(0.15f, Math.Min(dominanciaTela, ex / Math.Max(1f, c[canal])));
        }
        var fundoLista = new List<float>();
        for (var i = 0; i < n; i += passo)
            if (excesso[i] > 24f && pri[i] > 40f && excesso[i] / pri[i] >= dominanciaTela * 0.7f)
                fundoLista.Add(excesso[i]);
        // The list can be empty when no sample reaches 0.7 × dominance, which the 0.15 floor can
        // cause; with no plate possible, null is returned.
        if (fundoLista.Count == 0) return null;
        fundoLista.Sort();
        // This is the typical excess of clearly screen pixels, used only to set the absolute
        // marking threshold.
        var fundo = fundoLista[(int)(fundoLista.Count * 0.6)];

        // Só marca pixel bem mais verde que o piso escolhido; o que escapar, o matte resolve.
        var marca = new bool[n];
        var exMarca = dominanciaTela * 0.6f;
        // Example: dominance 0.5 and fundo 100 mark pixels whose excess is at least 30 and at
        // least 0.3 of their screen channel.
        var excMarca = Math.Max(12f, fundo * 0.3f);
        for (var i = 0; i < n; i++)
            marca[i] = excesso[i] >= excMarca && excesso[i] >= exMarca * pri[i];

        var sensibilidade = Math.Clamp(o.Sensibilidade, 0, 100) / 100f;
        var suavidade = Math.Clamp(o.Suavidade, 0, 100) / 100f;
        var lado = Math.Max(w, h);
        // The cell and neighbourhood sizes scale with the longest side: 4000 px gives 17-pixel
        // cells and raioHist round(6.67) = 7.
        int celula = Math.Max(4, lado / 225);
        var recorte = new Recorte { Canal = canal };
        var raioHist = Math.Max(1, (int)Math.Round(lado / 600f));
        // Placa writes TelaR/G/B into recorte from the marked pixels; Alfa needs them before it
        // runs.
        Placa(p, excesso, marca, celula, recorte);

        // Matte rápido da primeira placa; tira da marca tudo o que fica perto do sujeito e
        // refaz a placa só com a tela de verdade antes do matte definitivo.
        recorte.Alfa = Alfa(recorte, excesso, sensibilidade, suavidade, w, h, raioHist, rapido: true);
        // With a 4000 px side this blurs the quick matte with sigma 8; any mark where it reaches
        // 0.02 is dropped, so spill beside the subject no longer tints the second plate.
        var corpoInteiro = Borrar(recorte.Alfa, w, h, Math.Max(1.5f, lado / 500f));
        for (var i = 0; i < n; i++)
            marca[i] = marca[i] && corpoInteiro[i] < 0.02f;

        // Same cell size; the second plate overwrites the first.
        Placa(p, excesso, marca, celula, recorte);
        recorte.Alfa = Alfa(recorte, excesso, sensibilidade, suavidade, w, h, raioHist);

        // Changes recorte.Alfa in place, searching one pixel wider than the matte neighbourhood.
        FirmarBordaComReflexo(recorte, recorte.Alfa, chans, canal, w, h, raioHist + 1);

        recorte.Alfa = RefinarComLuz(p, recorte.Alfa, w, h, raioHist);

        // A mask of any other length is ignored.
        if (pessoasIa is not null && pessoasIa.Length == n)
        {
            // The mask is widened with sigma lado/160 (25 for 4000 px); the factor is 0 at support
            // 0.05 or less and 1 from 0.20, so 0.125 halves the alpha.
            var suporte = Borrar(pessoasIa, w, h, lado / 160f);
            for (var i = 0; i < n; i++)
                recorte.Alfa[i] *= Math.Clamp((suporte[i] - 0.05f) / 0.15f, 0f, 1f);
        }

        // Compor copies the new background only where alpha is exactly 0, and
        // FirmarBordaComReflexo only touches values strictly between 0 and 1, so the ends are
        // snapped here.
        for (var i = 0; i < n; i++) { var a = recorte.Alfa[i]; recorte.Alfa[i] = a < 0.02f ? 0f : a > 0.98f ? 1f : a; }
        return recorte;
    }

    // ---------------- o desenho: a tela, o pedaço a pedaço ----------------

    /// <summary>O alfa do matte: 0 onde o pixel é a própria tela, 1 onde é sujeito de verdade. O
    /// excesso do pixel é medido em fração do excesso da placa ali; uma rampa entre o limite e o
    /// piso (ou o mínimo borrado da vizinhança, se menor) dá o alfa, e onde até o máximo da
    /// vizinhança fica abaixo do piso o pixel vai a sujeito.</summary>
    private static float[] Alfa(Recorte r, float[] s, float sens, float suav, int w, int h, int raio, bool rapido = false)
    {
        // With sensitivity 0.5 the top of the ramp is 0.8, and with smoothness 0.5 the base is 0.8
        // − 0.45 = 0.35.
        var limite = 0.95f - sens * 0.3f;                // topo da zona de transição
        var piso = limite - (0.25f + suav * 0.4f);       // base da transição (mais suavidade = mais larga)
        var tr = new[] { r.TelaR, r.TelaG, r.TelaB };
        var tela = tr[r.Canal];
        var s01 = new float[s.Length];
        // Each pixel's excess is taken as a fraction of the plate's excess there, with a floor of
        // 10: plate excess 100 and pixel excess 60 give 0.6, and 1 means as screen-coloured as the
        // plate.
        for (var i = 0; i < s.Length; i++) s01[i] = s[i] / Math.Max(10f, tela[i] - Math.Max(tr[(r.Canal + 1) % 3][i], tr[(r.Canal + 2) % 3][i]));
        if (rapido)
        {
            // Na passada rápida, só a rampa entre o limite e o piso.
            var a = new float[s.Length];
            // With limit 0.8 and floor 0.35, s01 0.6 gives 0.2 / 0.45 ≈ 0.44; values of 0.8 or
            // more give 0, and values of 0.35 or less give 1.
            for (var i = 0; i < s.Length; i++) a[i] = Math.Clamp((limite - s01[i]) / (limite - piso), 0f, 1f);
            return a;
        }
        // These are the blurred minimum and maximum of s01 over a square of the given radius
        // around each pixel.
        var minimo01 = Borrar(Vizinhanca(s01, w, h, raio, maximo: false), w, h, raio * 0.7f);
        var maximo01 = Borrar(Vizinhanca(s01, w, h, raio, maximo: true), w, h, raio * 0.7f);
        var alfa = new float[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            // The denominator is never below 0.25 because the base is never above piso. When the
            // neighbourhood minimum is lower, say 0.05, the same s01 of 0.6 gives 0.2 / 0.75 ≈
            // 0.27 instead of 0.44.
            var rampa = Math.Clamp((limite - s01[i]) / (limite - Math.Min(piso, minimo01[i])), 0f, 1f);
            // This is 1 when even the neighbourhood maximum is 0.15 below the floor and 0 once it
            // reaches the floor.
            var aquemDoLimite = Math.Clamp((piso - maximo01[i]) / 0.15f, 0f, 1f);
            // This form never lowers rampa; it only pushes pixels with no screen nearby towards 1.
            alfa[i] = rampa + (1f - rampa) * aquemDoLimite;
        }
        return alfa;
    }

    /// <summary>Firma a borda semitransparente onde os outros canais do pixel sobem acima da placa
    /// na direção do sujeito opaco vizinho: o alfa vai ao menos até a fração desse caminho que o
    /// pixel já percorreu.</summary>
    private static void FirmarBordaComReflexo(Recorte r, float[] alfa, float[][] cores, int canal, int w, int h, int raio)
    {
        var tr = new[] { r.TelaR, r.TelaG, r.TelaB };
        foreach (var ch in new[] { (canal + 1) % 3, (canal + 2) % 3})
        {
            // The second channel sees the alpha already raised by the first, so pixels lifted past
            // 0.98 join its opaque set.
            var plenaSuperior = new float[alfa.Length];
            // Only near-opaque pixels give their channel value; the rest give 0, which a maximum
            // ignores.
            for (var i = 0; i < alfa.Length; i++) plenaSuperior[i] = alfa[i] >= 0.98f ? cores[ch][i] : 0f;
            var topo = Vizinhanca(plenaSuperior, w, h, raio, maximo: true);
            for (var i = 0; i < alfa.Length; i++)
            {
                var a = alfa[i];
                // Only semi-transparent pixels change.
                if (a <= 0f || a >= 1f) continue;
                var extra = cores[ch][i] - tr[ch][i];
                var reflexo = topo[i] - tr[ch][i];
                // Example: plate red 40, pixel red 120, brightest opaque neighbour 200 give 80 /
                // 160, so alpha is raised to at least 0.5; a pixel brighter than that neighbour is
                // left as it is.
                if (extra <= 4f || reflexo <= 12f || cores[ch][i] > topo[i]) continue;
                alfa[i] = Math.Max(a, Math.Min(1f, extra / reflexo));
            }
        }
    }

    /// <summary>Alinha a borda do matte à luz da foto com o filtro guiado pelo cinza. Só a faixa de
    /// borda é mexida, e quanto mais o filtro quer mudar o alfa, menos a mudança é aceita.</summary>
    private static float[] RefinarComLuz(Pixels p, float[] alfa, int w, int h, int raio)
    {
        var cinza = EfeitosArtisticos.Cinza(p);
        // The grey image from EfeitosArtisticos.Cinza guides the filter, with radius 2 and eps
        // 0.0005.
        var bruto = FiltroGuiado.Aplicar(alfa, cinza, w, h, 2, 0.0005f); // eps baixo: aresta de corpo é nítida

        // The minimum marks fully opaque neighbourhoods and the maximum marks neighbourhoods with
        // any alpha; together they bound the edge band.
        var plenaArea = Vizinhanca(alfa, w, h, raio, maximo: false);
        var bordaArea = Vizinhanca(alfa, w, h, raio, maximo: true);
        for (var i = 0; i < alfa.Length; i++)
        {
            // Pixels with no nonzero alpha nearby, or surrounded only by full alpha, keep their
            // value.
            if (bordaArea[i] <= 0f || plenaArea[i] >= 1f)
            {
                bruto[i] = alfa[i]; // fora da borda o alfa é intocado
                continue;
            }
            // Mudança pequena passa inteira; acima de 0,1 vai sendo recusada até sumir em 0,25.
            float refinamento = Math.Clamp(1f - (Math.Abs(bruto[i] - alfa[i]) - 0.1f) / 0.15f, 0f, 1f);
            // Example: a change of 0.05 is kept whole, 0.175 is halved and 0.3 is dropped.
            bruto[i] = alfa[i] + (bruto[i] - alfa[i]) * refinamento;
        }
        return bruto;
    }

    /// <summary>Máximo ou mínimo corrido horizontal e depois vertical — o operador que une
    /// (máximo) ou apaga (mínimo) tudo dentro de um quadrado de raio <paramref name="r"/>.</summary>
    private static float[] Vizinhanca(float[] v, int w, int h, int r, bool maximo)
    {
        // The square window is done as a row pass then a column pass, each clipped at the image
        // edge, costing about r comparisons per pixel per pass.
        var meio = new float[v.Length];
        for (var j = 0; j < h; j++)
        {
            var i0 = j * w;
            for (var i = 0; i < w; i++)
            {
                var a = Math.Max(0, i - r);
                var b = Math.Min(w - 1, i + r);
                var melhor = v[i0 + a];
                for (var j1 = i0 + a + 1; j1 <= i0 + b; j1++)
                    if (maximo ? v[j1] > melhor : v[j1] < melhor) melhor = v[j1];
                meio[i0 + i] = melhor;
            }
        }
        var saida = new float[v.Length];
        for (var j = 0; j < h; j++)
        {
            var ja = Math.Max(0, j - r);
            var jb = Math.Min(h - 1, j + r);
            var j0 = j * w;
            // Each output row starts as the top row of its window, and the remaining rows are
            // folded in.
            Array.Copy(meio, ja * w, saida, j0, w);
            for (var jj = ja + 1; jj <= jb; jj++)
            {
                var m0 = jj * w;
                for (var i = 0; i < w; i++)
                {
                    var candidato = meio[m0 + i];
                    if (maximo ? candidato > saida[j0 + i] : candidato < saida[j0 + i])
                        saida[j0 + i] = candidato;
                }
            }
        }
        return saida;
    }

    /// <summary>Borrão aproximadamente gaussiano: três passes de caixa, horizontal e vertical, com
    /// a borda da imagem repetida.</summary>
    internal static float[] Borrar(float[] origem, int w, int h, float sigma)
    {
        // Under 0.5 a copy is returned, so callers may always write to the result.
        if (sigma < 0.5f) return (float[])origem.Clone();
        // Example: sigma 8 gives r = round(7.6) = 8, a 17-pixel window.
        var r = Math.Max(1, (int)Math.Round(sigma * 0.95f)); // raio da caixa: variança de 3 caixas ≈ sigma²
        var cur = (float[])origem.Clone();
        var tmp = new float[cur.Length];
        var coluna = new float[w];
        var janela = 2 * r + 1;
        for (var passo = 0; passo < 3; passo++)
        {
            // Horizontal, com a borda repetida — o alfa não pode virar preto nas bordas da imagem.
            for (var j = 0; j < h; j++)
            {
                var i0 = j * w;
                float soma = 0;
                // The sum is seeded with indices clamped to the row, so the edge pixel counts once
                // for each window slot past the edge.
                for (var i = -r; i <= r; i++) soma += cur[i0 + Math.Clamp(i, 0, w - 1)];
                for (var i = 0; i < w; i++)
                {
                    tmp[i0 + i] = soma / janela;
                    var sai = cur[i0 + Math.Clamp(i - r, 0, w - 1)];
                    var entra = cur[i0 + Math.Clamp(i + r + 1, 0, w - 1)];
                    // The window slides by dropping its leftmost value and adding the next one on
                    // the right, each index clamped.
                    soma += entra - sai;
                }
            }
            // Vertical: percorre por linha (o cache agradece) e acumula numa soma por coluna.
            Array.Clear(coluna);
            // The running column sums are seeded with rows −r..r, clamped to the image.
            for (var j = -r; j <= r; j++)
            {
                var linha = Math.Clamp(j, 0, h - 1) * w;
                for (var i = 0; i < w; i++) coluna[i] += tmp[linha + i];
            }
            for (var j = 0; j < h; j++)
            {
                var j0 = j * w;
                var sai = Math.Clamp(j - r, 0, h - 1) * w;
                var entra = Math.Clamp(j + r + 1, 0, h - 1) * w;
                for (var i = 0; i < w; i++)
                {
                    cur[j0 + i] = coluna[i] / janela;
                    // Each output row is written before its column sums slide down one row.
                    coluna[i] += tmp[entra + i] - tmp[sai + i];
                }
            }
        }
        // cur holds the result of all three passes; origem is never modified.
        return cur;
    }

    /// <summary>A placa: por pedaço de <paramref name="celula"/> pixels, a cor média ponderada do
    /// que foi marcado como tela. Começa na média da foto inteira e é refinada em escalas cada vez
    /// menores, onde os pedaços em volta têm tela bastante; por fim é ampliada de volta ao tamanho
    /// da foto.</summary>
    private static void Placa(Pixels p, float[] s, bool[] tela, int celula, Recorte r)
    {
        int w = p.W, h = p.H;
        // The grid is rounded up: 4000 px with 17-pixel cells gives 236 cells.
        var gw = (w + celula - 1) / celula;
        var gh = (h + celula - 1) / celula;
        int gn = gw * gh;
        var somaR = new float[gn]; var somaG = new float[gn]; var somaB = new float[gn];
        var somaW = new float[gn];
        var gcont = new int[gn];   // pixels que de fato viraram tela (pra área do pedaço)
        double tr = 0, tg = 0, tb = 0, tw = 0;
        for (var j = 0; j < h; j++)
        {
            var gj = (j / celula) * gw;
            for (var i = 0; i < w; i++)
            {
                var idx = j * w + i;
                if (!tela[idx]) continue;
                var gidx = gj + i / celula;
                // Example: excess 100 gives weight 1 and excess 50 gives 0.25.
                var wt = s[idx] * s[idx] * 1e-4f; // mais o pixel destoa do ruído, mais manda no pedaço
                somaR[gidx] += p.R[idx] * wt; somaG[gidx] += p.G[idx] * wt; somaB[gidx] += p.B[idx] * wt;
                somaW[gidx] += wt; gcont[gidx]++;
                tr += p.R[idx] * wt; tg += p.G[idx] * wt; tb += p.B[idx] * wt; tw += wt;
            }
        }
        var gr = new float[gn]; var gg = new float[gn]; var gb = new float[gn];
        // With no marked pixel at all, the start is 200 in the green or blue channel when that is
        // the screen channel, and zeros otherwise.
        if (tw <= 0)
        {
            Array.Fill(gr, 0f); Array.Fill(gg, r.Canal == 1 ? 200f : 0f); Array.Fill(gb, r.Canal == 2 ? 200f : 0f);
        }
        else { Array.Fill(gr, (float)(tr / tw)); Array.Fill(gg, (float)(tg / tw)); Array.Fill(gb, (float)(tb / tw)); }
        var proporcao = new float[gn];
        // A cell counts as screen only with at least celula²/6 marked pixels, which is 48 for
        // 17-pixel cells.
        var minTelaPedaco = Math.Max(1, celula * celula / 6);
        for (var k = 0; k < gn; k++)
            proporcao[k] = gcont[k] >= minTelaPedaco ? 1f : 0f;
        // Escalas do borrão maior ao menor; a última (0) usa o pedaço sozinho.
        var lado = Math.Max(gw, gh);
        // Radii are in cells: a 236-cell side gives about 39.3, 11.8, 3, 1 and 0.
        var raios = new[] { lado / 6f, lado / 20f, 3f, 1f, 0f };
        foreach (var raioCor in raios)
        {
            var borraR = EfeitosArtisticos.Borrar(somaR, gw, gh, raioCor);
            var borraG = EfeitosArtisticos.Borrar(somaG, gw, gh, raioCor);
            var borraB = EfeitosArtisticos.Borrar(somaB, gw, gh, raioCor);
            var borraW = EfeitosArtisticos.Borrar(somaW, gw, gh, raioCor);
            var borraProporcao = EfeitosArtisticos.Borrar(proporcao, gw, gh, raioCor);
            for (var k = 0; k < gn; k++)
            {
                // Cells with no screen weight within reach keep the estimate from the coarser
                // scale.
                if (borraW[k] <= 1e-6f) continue;
                // Quanto mais pedaços com tela em volta, mais a escala atual manda.
                var bm = Math.Clamp((borraProporcao[k] - 0.05f) / 0.35f, 0f, 1f);
                gr[k] += (borraR[k] / borraW[k] - gr[k]) * bm;
                gg[k] += (borraG[k] / borraW[k] - gg[k]) * bm;
                gb[k] += (borraB[k] / borraW[k] - gb[k]) * bm;
            }
        }
        gr = EfeitosArtisticos.Borrar(gr, gw, gh, 1f); // um toque só na placa pronta, contra as arestas de cubo
        gg = EfeitosArtisticos.Borrar(gg, gw, gh, 1f);
        gb = EfeitosArtisticos.Borrar(gb, gw, gh, 1f);
        // Amplia a placa de volta ao tamanho da foto, interpolando.
        r.TelaR = Ampliar(gr, gw, gh, w, h, celula);
        r.TelaG = Ampliar(gg, gw, gh, w, h, celula);
        r.TelaB = Ampliar(gb, gw, gh, w, h, celula);
    }

    private static float[] Ampliar(float[] g, int gw, int gh, int w, int h, int celula)
    {
        // bilinear com clamp: o centro do pedaço i fica no pixel (i+0.5)·celula − 0.5
        var x0 = new int[w]; var x1 = new int[w]; var fx = new float[w];
        for (var i = 0; i < w; i++)
        {
            // Example: with 17-pixel cells, pixel 25 maps to 25.5/17 − 0.5 = 1.0, exactly cell 1;
            // pixel 0 maps below 0 and is clamped to cell 0, and the last pixels clamp to gw − 1.
            var p = Math.Clamp((i + 0.5f) / celula - 0.5f, 0f, gw - 1f);
            x0[i] = (int)p; x1[i] = Math.Min(gw - 1, x0[i] + 1); fx[i] = p - x0[i];
        }
        var saida = new float[w * h];
        for (var j = 0; j < h; j++)
        {
            var p = Math.Clamp((j + 0.5f) / celula - 0.5f, 0f, gh - 1f);
            var y0 = (int)p;
            var base0 = y0 * gw;
            var base1 = Math.Min(gh - 1, y0 + 1) * gw;
            var fy = p - y0;
            var linha = j * w;
            for (var i = 0; i < w; i++)
            {
                var a = g[base0 + x0[i]] + (g[base0 + x1[i]] - g[base0 + x0[i]]) * fx[i];
                var b = g[base1 + x0[i]] + (g[base1 + x1[i]] - g[base1 + x0[i]]) * fx[i];
                saida[linha + i] = a + (b - a) * fy;
            }
        }
        return saida;
    }

    // ---------------- a composição: o fundo fica só na área cortada ----------------

    private static void Compor(Pixels p, Pixels b, Recorte r, OpcoesTelaVerde o)
    {
        var w = p.W; var h = p.H; var n = w * h;
        var lado = Math.Max(w, h);
        var alfa = r.Alfa;
        // A 4000 px side gives sigma ≈ 2.86; below 700 px sigma is under 0.5 and Borrar returns an
        // unblurred copy.
        var escala = lado / 1400f;
        // Um leve borrão no fundo novo, proporcional ao tamanho da foto.
        b.R = Borrar(b.R, w, h, escala);
        b.G = Borrar(b.G, w, h, escala);
        b.B = Borrar(b.B, w, h, escala);

        // Quanto de tela há em volta de cada pixel (o matte invertido, borrado) e o fundo novo
        // bem borrado, que tinge de leve a borda do sujeito.
        var knockout = new float[n];
        for (var i = 0; i < n; i++) knockout[i] = 1f - alfa[i];
        // With a 4000 px side these sigmas are about 13 for the knockout and 33 for the background
        // tint.
        var telaEmVolta = Borrar(knockout, w, h, lado / 300f);
        var br = Borrar(b.R, w, h, lado / 120f);
        var bg = Borrar(b.G, w, h, lado / 120f);
        var bb = Borrar(b.B, w, h, lado / 120f);

        var s = r.Canal;
        var placa = new[] { r.TelaR, r.TelaG, r.TelaB };
        var cam = new[] { p.R, p.G, p.B };
        var fund = new[] { b.R, b.G, b.B };
        var fundoBorrado = new[] { br, bg, bb };
        var cor = new float[3];

        for (var i = 0; i < n; i++)
        {
            var acobertamento = alfa[i];
            var ca = 1f - acobertamento;
            // Alpha is exactly 0 here after the snap in Recortar; the new background is copied
            // unchanged.
            if (acobertamento <= 0f)
            {
                p.Definir(i, b.R[i], b.G[i], b.B[i]);
                continue;
            }

            float vazou = 0;
            for (var c = 0; c < 3; c++)
            {
                // A cor real do sujeito, se o pixel fosse mesmo todo sujeito (despreza a tela).
                var corRealDessePixel = (cam[c][i] - ca * placa[c][i]) / acobertamento;
                // Example: alpha 0.5, photo green 150, plate green 200 gives (150 − 100)/0.5 =
                // 100. vazou keeps the largest distance any channel falls outside 0–255.
                vazou = Math.Max(vazou, Math.Max(corRealDessePixel - 255f, -corRealDessePixel));
                cor[c] = corRealDessePixel;
            }

            // Mistura topada: quanto mais a cor estimada sai da faixa 0–255, mais volta à cor da foto.
            var fator = Math.Clamp(vazou / 60f, 0f, 1f);
            // Example: 30 out of range gives factor 0.5, halfway back to the photo colour; 60 or
            // more gives the photo colour itself.
            for (var c = 0; c < 3; c++) cor[c] = Math.Clamp(cor[c] + (cam[c][i] - cor[c]) * fator, 0f, 255f);

            // Tirar reflexo: o canal da tela é baixado até perto dos outros dois (mais fundo perto
            // da tela) e parte do que foi tirado volta como brilho nos três canais.
            if (o.TirarReflexo)
            {
                var o1 = cor[(s + 1) % 3];
                var o2 = cor[(s + 2) % 3];
                var hi = Math.Max(o1, o2);
                var lo = (o1 + o2) * 0.5f;
                // The correction is at full strength once the blurred knockout reaches 0.4.
                var emBorda = Math.Clamp(telaEmVolta[i] * 2.5f, 0f, 1f);
                var teto = hi - (hi - lo) * 0.6f * emBorda;
                var excesso = cor[s] - teto;
                // Example: other channels 100 and 60 give hi 100 and lo 80; at full edge the cap
                // is 88, so a screen channel of 150 becomes 88 and all three channels gain 21.7.
                if (excesso > 0f)
                {
                    cor[s] = teto;
                    float sobe = excesso * 0.35f;
                    for (var c = 0; c < 3; c++) cor[c] = Math.Min(255f, cor[c] + sobe);
                }
            }

            // Mistura com o fundo novo e, na borda, um toque do fundo borrado.
            var toque = Math.Clamp(telaEmVolta[i] * 1.6f, 0f, 1f) * 0.16f * acobertamento;
            // The tint is at most 0.16 and scales with alpha; well inside the subject the blurred
            // knockout is near 0, so it vanishes.
            for (var c = 0; c < 3; c++)
            {
                var porCor = acobertamento * cor[c] + ca * fund[c][i];
                // The result goes straight into the photo's channel arrays, which Aplicar later
                // writes back.
                cam[c][i] = porCor + (fundoBorrado[c][i] - porCor) * toque;
            }
        }
    }

    /// <summary>O resultado do recorte: o canal da tela, o alfa do sujeito e a placa com a cor da
    /// tela em cada pixel.</summary>
    internal sealed class Recorte
    {
        /// <summary>
        /// 0, 1 or 2 for red, green or blue, as chosen by Canal.
        /// </summary>
        public int Canal;
        /// <summary>
        /// One value per pixel (width × height), reassigned at each stage of Recortar.
        /// </summary>
        public float[] Alfa = Array.Empty<float>();
        /// <summary>
        /// The per-pixel plate from Ampliar; every Placa call overwrites TelaR, TelaG and TelaB.
        /// </summary>
        public float[] TelaR = Array.Empty<float>();
        public float[] TelaG = Array.Empty<float>();
        public float[] TelaB = Array.Empty<float>();
    }
}
