using SkiaSharp;

namespace Cabine.Tests.Efeitos;

/// <summary>A foto de teste dos efeitos: uma pessoa (cabeça e tronco) no meio de um fundo de cor.</summary>
internal static class Figura
{
    public static readonly SKColor Pele = new(200, 190, 180);

    /// <summary>Fundo liso em <paramref name="fundo"/> ou, com <paramref name="xadrez"/>, em xadrez de 2 px.</summary>
    public static SKBitmap Pessoa(int largura, int altura, SKColor fundo, SKColor? xadrez = null)
    {
        var foto = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        foto.Erase(fundo);
        if (xadrez is { } outra)
            for (int y = 0; y < altura; y++)
                for (int x = 0; x < largura; x++)
                    if ((x / 2 + y / 2) % 2 == 1) foto.SetPixel(x, y, outra);
        using var canvas = new SKCanvas(foto);
        using var tinta = new SKPaint { Color = Pele };
        canvas.DrawCircle(largura / 2f, altura * 0.3f, altura * 0.15f, tinta);
        canvas.DrawRect(largura * 0.3f, altura * 0.45f, largura * 0.4f, altura * 0.55f, tinta);
        return foto;
    }

    /// <summary>Diferença média por canal entre as duas imagens dentro de <paramref name="area"/>.</summary>
    public static double Diferenca(SKBitmap a, SKBitmap b, SKRectI area)
    {
        double soma = 0;
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
            {
                SKColor p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                soma += Math.Abs(p.Red - q.Red) + Math.Abs(p.Green - q.Green) + Math.Abs(p.Blue - q.Blue);
            }
        return soma / (3.0 * area.Width * area.Height);
    }
}
