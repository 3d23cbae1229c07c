using SkiaSharp;

namespace Cabine.Tests;

/// <summary>Pasta temporária apagada no fim do teste.</summary>
public sealed class PastaTemporaria : IDisposable
{
    public string Caminho { get; } = Directory.CreateTempSubdirectory("cabine-testes-").FullName;

    public string this[string nome] => Path.Combine(Caminho, nome);

    public void Dispose()
    {
        try { Directory.Delete(Caminho, true); } catch (IOException) { }
    }
}

/// <summary>Imagens desenhadas pelos testes.</summary>
public static class Desenho
{
    /// <summary>Uma arte opaca em <paramref name="cor"/> com janelas transparentes.</summary>
    public static SKBitmap Arte(int largura, int altura, SKColor cor, params SKRectI[] janelas)
    {
        var arte = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        arte.Erase(cor);
        foreach (var janela in janelas) arte.Erase(SKColors.Transparent, janela);
        return arte;
    }

    /// <summary>Grava a arte como PNG e devolve o caminho.</summary>
    public static string Png(string caminho, SKBitmap imagem)
    {
        using (imagem)
        using (var dados = imagem.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(caminho, dados.ToArray());
        return caminho;
    }

    /// <summary>Uma foto lisa em JPEG.</summary>
    public static byte[] Jpeg(int largura, int altura, SKColor cor)
    {
        using var foto = new SKBitmap(largura, altura);
        foto.Erase(cor);
        using var dados = foto.Encode(SKEncodedImageFormat.Jpeg, 95);
        return dados.ToArray();
    }
}
