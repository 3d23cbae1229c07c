/*
 * Turns a layout editor project into the art PNG: a transparent page of the project's size, the
 * background colour and image, then each element in list order (list order is z-order), turned by
 * Rotacao about its centre. A photo slot punches a transparent window and its rectangle is
 * returned in element order; slots that do not lie inside the page are left out, which is how the
 * caller notices them. QR elements are not painted: Montador draws them on every print.
 */
using Cabine.Core.Eventos;
using SkiaSharp;

namespace Cabine.Core.Layout;

public static class RenderizadorLayout
{
    /// <summary>Lê "#AARRGGBB" (ou "#RRGGBB"); vazio ou inválido dá <paramref name="padrao"/>.</summary>
    public static SKColor Cor(string? cor, SKColor padrao) =>
        !string.IsNullOrWhiteSpace(cor) && SKColor.TryParse(cor, out SKColor lida) ? lida : padrao;

    /// <summary>A arte do projeto e os espaços de foto que ficaram dentro dela, na ordem dos elementos.</summary>
    public static (SKBitmap Imagem, List<Retangulo> Buracos) Renderizar(ProjetoLayout projeto, string pastaRecursos)
    {
        var (largura, altura) = projeto.Tamanho;
        var imagem = new SKBitmap(new SKImageInfo(largura, altura, SKColorType.Rgba8888, SKAlphaType.Premul));
        List<Retangulo> buracos = new();
        var amostragem = new SKSamplingOptions(SKCubicResampler.Mitchell);
        using var canvas = new SKCanvas(imagem);
        canvas.Clear(Cor(projeto.CorFundo, SKColors.Transparent));
        using (SKImage? fundo = AbrirRecurso(pastaRecursos, projeto.ImagemFundo))
            if (fundo is not null) canvas.DrawImage(fundo, SKRect.Create(largura, altura), amostragem);

        foreach (ElementoLayout e in projeto.Elementos)
        {
            var caixa = SKRect.Create((float)e.X, (float)e.Y, (float)e.Largura, (float)e.Altura);
            float cantos = (float)Math.Max(0, e.Cantos);
            if (e.Tipo == TipoElemento.Foto)
            {
                // The window stays upright: the photo is placed in this same rectangle under the art.
                var buraco = new Retangulo((int)Math.Round(e.X), (int)Math.Round(e.Y), (int)Math.Round(e.Largura), (int)Math.Round(e.Altura));
                if (buraco.X < 0 || buraco.Y < 0 || buraco.Largura <= 0 || buraco.Altura <= 0
                    || buraco.X + buraco.Largura > largura || buraco.Y + buraco.Altura > altura) continue;
                using var furo = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Clear };
                canvas.DrawRoundRect(SKRect.Create(buraco.X, buraco.Y, buraco.Largura, buraco.Altura), cantos, cantos, furo);
                buracos.Add(buraco);
                continue;
            }
            if (e.Tipo == TipoElemento.QrCode) continue;

            byte alfa = Alfa(e);
            canvas.Save();
            canvas.RotateDegrees((float)e.Rotacao, caixa.MidX, caixa.MidY);
            switch (e.Tipo)
            {
                case TipoElemento.Forma:
                    using (var tinta = new SKPaint { IsAntialias = true, Color = ComAlfa(Cor(e.Cor, SKColors.Black), alfa) })
                        canvas.DrawRoundRect(caixa, cantos, cantos, tinta);
                    if (e.Borda > 0)
                        using (var borda = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)e.Borda, Color = ComAlfa(Cor(e.CorBorda, SKColors.White), alfa) })
                            canvas.DrawRoundRect(caixa, cantos, cantos, borda);
                    break;
                case TipoElemento.Imagem:
                    using (SKImage? figura = AbrirRecurso(pastaRecursos, e.Arquivo))
                    using (var tinta = new SKPaint { IsAntialias = true, Color = SKColors.Black.WithAlpha(alfa) })
                        if (figura is not null) canvas.DrawImage(figura, caixa, amostragem, tinta);
                    break;
                case TipoElemento.Texto:
                    DesenharTexto(canvas, e, caixa, pastaRecursos);
                    break;
            }
            canvas.Restore();
        }
        canvas.Flush();
        return (imagem, buracos);
    }

    /// <summary>
    /// O texto do elemento dentro de <paramref name="area"/> (o canvas já está posicionado): quebras de
    /// linha respeitadas, alinhamento na horizontal e centrado na vertical.
    /// </summary>
    public static void DesenharTexto(SKCanvas canvas, ElementoLayout e, SKRect area, string? pastaRecursos)
    {
        if (string.IsNullOrEmpty(e.Texto)) return;
        string? arquivoFonte = string.IsNullOrWhiteSpace(pastaRecursos) || string.IsNullOrWhiteSpace(e.ArquivoFonte)
            ? null : NomesArquivo.Dentro(pastaRecursos, e.ArquivoFonte);
        // A font file that is missing or unreadable falls back to the family by name.
        using SKTypeface tipo = (arquivoFonte is not null && File.Exists(arquivoFonte) ? SKTypeface.FromFile(arquivoFonte) : null)
            ?? SKTypeface.FromFamilyName(e.Fonte, new SKFontStyle(e.Negrito ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, e.Italico ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright))
            ?? SKTypeface.Default;
        using var fonte = new SKFont(tipo, (float)Math.Max(1, e.TamanhoFonte));
        using var tinta = new SKPaint { IsAntialias = true, Color = ComAlfa(Cor(e.Cor, SKColors.Black), Alfa(e)) };
        float espaco = (float)e.EspacoLetras;
        string[] linhas = e.Texto.Replace("\r\n", "\n").Split('\n');
        fonte.GetFontMetrics(out SKFontMetrics medidas);
        float alturaLinha = fonte.Spacing;
        // The first baseline sits one ascent below the top of the block, and the block is centred.
        float y = area.MidY - alturaLinha * linhas.Length / 2f - medidas.Ascent;
        foreach (string linha in linhas)
        {
            List<string> letras = new();
            var leitor = System.Globalization.StringInfo.GetTextElementEnumerator(linha);
            while (leitor.MoveNext()) letras.Add(leitor.GetTextElement());
            float larguraLinha = letras.Sum(l => fonte.MeasureText(l)) + espaco * Math.Max(0, letras.Count - 1);
            float x = e.Alinhamento switch
            {
                AlinhamentoTexto.Esquerda => area.Left,
                AlinhamentoTexto.Direita => area.Right - larguraLinha,
                _ => area.MidX - larguraLinha / 2f,
            };
            foreach (string letra in letras)
            {
                canvas.DrawText(letra, x, y, fonte, tinta);
                x += fonte.MeasureText(letra) + espaco;
            }
            y += alturaLinha;
        }
    }

    private static byte Alfa(ElementoLayout e) => (byte)Math.Round(Math.Clamp(e.Opacidade, 0, 1) * 255);

    private static SKColor ComAlfa(SKColor cor, byte alfa) => cor.WithAlpha((byte)(cor.Alpha * alfa / 255));

    /// <summary>Um arquivo da pasta de recursos; null sem nome, fora da pasta, ausente ou ilegível.</summary>
    private static SKImage? AbrirRecurso(string? pasta, string? nome)
    {
        if (string.IsNullOrWhiteSpace(pasta) || string.IsNullOrWhiteSpace(nome)) return null;
        string? caminho = NomesArquivo.Dentro(pasta, nome);
        return caminho is not null && File.Exists(caminho) ? SKImage.FromEncodedData(caminho) : null;
    }
}
