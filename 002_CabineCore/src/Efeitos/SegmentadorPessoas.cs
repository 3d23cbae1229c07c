/*
 * Runs an ONNX person-segmentation model and returns a mask from 0 to 1 at the photo's own size.
 * The constructor opens the session and picks the mode from the file name: names starting with
 * "birefnet" use a 1024 input and sigmoid output, and others use 320 followed by guided filtering.
 * Mascara resizes the photo and normalizes it into a 1×3×side×side tensor. It then runs the model,
 * rescales the output and enlarges it through AmpliarMascara. Only the model run is serialized per
 * instance; the steps before and after it run outside the lock.
 */
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>
/// Segmentação de pessoas por inteligência artificial: um modelo ONNX (U²-Net ou BiRefNet)
/// que devolve, para cada pixel da foto, o quanto ele pertence a uma pessoa.
/// </summary>
public sealed class SegmentadorPessoas : IDisposable
{
    /// <summary>Nomes dos arquivos de modelo aceitos, em ordem de preferência.</summary>
    public static readonly string[] ArquivosModelo = { "u2net_human_seg.onnx" };

    private static readonly float[] Media = { 0.485f, 0.456f, 0.406f };
    private static readonly float[] Desvio = { 0.229f, 0.224f, 0.225f };

    private readonly InferenceSession _sessao;
    private readonly string _entrada;
    private readonly object _trava = new();

    public SegmentadorPessoas(string caminhoModelo)
    {
        using var opcoes = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _sessao = new InferenceSession(caminhoModelo, opcoes);
        // Only the first declared input is fed, by its name.
        _entrada = _sessao.InputMetadata.Keys.First();
        _birefnet = Path.GetFileName(caminhoModelo).StartsWith("birefnet", StringComparison.OrdinalIgnoreCase);
        _lado = _birefnet ? 1024 : 320;
    }
    private readonly bool _birefnet;
    private readonly int _lado;
    /// <summary>O BiRefNet dá máscara fina; a U²-Net, recorte mais grosseiro.</summary>
    public bool RecorteFino => _birefnet;

    /// <summary>Procura o modelo nas pastas informadas.</summary>
    public static string? EncontrarModelo(params string[] pastas)
    {
        // Each file name is tried in every folder before the next name, so name order wins over
        // folder order. The result is null when nothing exists.
        return ArquivosModelo
            .SelectMany(a => pastas.Select(p => Path.Combine(p, a)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A máscara da foto, do mesmo tamanho dela: valores de 0 (fundo) a 1 (pessoa). A
    /// inferência é uma passada única da rede.
    /// </summary>
    public float[] Mascara(SKBitmap foto)
    {
        int lado = _lado;
        using SKBitmap entrada = EfeitosArtisticos.Redimensionar(foto, lado, lado);
        var tensor = new DenseTensor<float>(new[] { 1, 3, lado, lado });
        Span<byte> px = entrada.GetPixelSpan();
        // A U²-Net divide os canais pelo máximo da imagem; o BiRefNet usa /255.
        float max = 255f;
        // On the U²-Net path the divisor is the brightest channel byte, starting at 1 so an
        // all-black input never divides by zero. A brightest value of 200 maps 200 to 1.0.
        if (!_birefnet)
        {
            max = 1f;
            for (int i = 0; i < lado * lado; i++)
                max = Math.Max(max, Math.Max(px[i * 4], Math.Max(px[i * 4 + 1], px[i * 4 + 2])));
        }
        for (int y = 0; y < lado; y++)
        {
            for (int x = 0; x < lado; x++)
            {
                int i = (y * lado + x) * 4;
                for (int c = 0; c < 3; c++)
                    tensor[0, c, y, x] = (px[i + c] / max - Media[c]) / Desvio[c];
            }
        }

        float[] perfil;
        // The lock lets only one Run use the session at a time.
        lock (_trava)
        {
            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> resultados =
                _sessao.Run(new[] { NamedOnnxValue.CreateFromTensor(_entrada, tensor) });
            // Only the first output is read, flattened to floats.
            perfil = resultados.First().AsEnumerable<float>().ToArray();
        }
        if (_birefnet)
            for (int i = 0; i < perfil.Length; i++)
                perfil[i] = 1f / (1f + MathF.Exp(-perfil[i]));   // logits → probabilidade
        // Normaliza para 0..1 pelo intervalo do perfil.
        float mn = perfil.Min(), mx = perfil.Max();
        // The floor on the range keeps a flat output from dividing by zero; such an output becomes
        // all zeros.
        float amp = Math.Max(1e-6f, mx - mn);
        for (int i = 0; i < perfil.Length; i++)
            perfil[i] = (perfil[i] - mn) / amp;
        // Se a saída trouxer mais de um mapa, fica só o primeiro.
        if (perfil.Length > lado * lado)
            perfil = perfil[..(lado * lado)];
        // The enlarged mask holds one value per photo pixel, as the callers index it.
        float[] ampliada = AmpliarMascara(perfil, lado, lado, foto.Width, foto.Height, _birefnet);
        if (_birefnet) return ampliada;   // o BiRefNet já traz máscara fina
        float[] guia = EfeitosArtisticos.Cinza(Pixels.De(foto));
        // The guide radius is at least 4; a 1800-pixel side gives 7.
        int raio = Math.Max(4, Math.Max(foto.Width, foto.Height) / 250);
        float[] m = FiltroGuiado.Aplicar(ampliada, guia, foto.Width, foto.Height, raio, 0.002f);
        for (int i = 0; i < m.Length; i++)
        {
            float v = m[i];
            v = Math.Clamp((v - 0.08f) / 0.84f, 0f, 1f);   // rampa 0.08 → 0.92
            m[i] = v;
        }
        return m;
    }

    /// <summary>
    /// Leva a máscara do mapa de saída da rede à resolução da foto por interpolação
    /// bilinear e, para a U²-Net, alisa a borda.
    /// </summary>
    internal static float[] AmpliarMascara(float[] m, int w, int h, int largura, int altura,
        bool fino = false)
    {
        var bruto = new float[largura * altura];
        // The scale maps the first pixel to the first and the last to the last: 320 to 1800 gives
        // 319/1799, so x = 1799 lands exactly on column 319. Math.Max(1, ...) keeps a one-pixel
        // target from dividing by zero.
        float sx = (float)(w - 1) / Math.Max(1, largura - 1);
        float sy = (float)(h - 1) / Math.Max(1, altura - 1);
        for (int y = 0; y < altura; y++)
        {
            float fy = y * sy;
            // y1 and x1 are clamped so the last row and column read their own value instead of
            // going past the edge.
            int y0 = (int)fy, y1 = Math.Min(h - 1, y0 + 1);
            float wy = fy - y0;
            for (int x = 0; x < largura; x++)
            {
                float fx = x * sx;
                int x0 = (int)fx, x1 = Math.Min(w - 1, x0 + 1);
                float wx = fx - x0;
                float v0 = m[y0 * w + x0] + (m[y0 * w + x1] - m[y0 * w + x0]) * wx;
                float v1 = m[y1 * w + x0] + (m[y1 * w + x1] - m[y1 * w + x0]) * wx;
                bruto[y * largura + x] = v0 + (v1 - v0) * wy;
            }
        }
        // The fine path skips blurring. Its ramp maps 0.06 and below to 0 and 0.94 and above to 1.
        if (fino)
        {
            // Máscara fina: só uma rampa que limpa o mate fraco.
            for (int i = 0; i < bruto.Length; i++)
                bruto[i] = Math.Clamp((bruto[i] - 0.06f) / 0.88f, 0f, 1f);
            return bruto;
        }
        // 1) Alisa a borda.
        float[] alisada = EfeitosArtisticos.Borrar(bruto, largura, altura, Math.Max(largura, altura) / 1200f);
        // 2) Suaviza o matte com uma curva S.
        for (int i = 0; i < alisada.Length; i++)
        {
            // This smoothstep over 0.25 to 0.75 maps values below 0.25 to 0 and above 0.75 to 1,
            // while 0.5 stays 0.5.
            float v = Math.Clamp((alisada[i] - 0.25f) / 0.5f, 0f, 1f);
            alisada[i] = v * v * (3f - 2f * v);
        }
        return alisada;
    }

    /// <summary>
    /// Releases the native inference session.
    /// </summary>
    public void Dispose() => _sessao.Dispose();
}
