// The README's example: an event made from an art PNG with two transparent windows, and its
// printed sheet composed with two photos, written as a JPEG.
using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using SkiaSharp;

string pasta = Directory.CreateTempSubdirectory("cabine-exemplo-").FullName;

// A 10x15 portrait art (1200 x 1800) with two windows where the photos go.
using (var arte = new SKBitmap(1200, 1800))
{
    arte.Erase(SKColors.Gold);
    arte.Erase(SKColors.Transparent, new SKRectI(100, 100, 1100, 800));
    arte.Erase(SKColors.Transparent, new SKRectI(100, 900, 1100, 1600));
    File.WriteAllBytes(Path.Combine(pasta, "moldura.png"), Imagens.ParaPng(arte));
}

var repositorio = new RepositorioEventos(Path.Combine(pasta, "Eventos"));
var (evento, _) = repositorio.Criar("Festa", [Path.Combine(pasta, "moldura.png")]);
ArteEvento moldura = evento!.ArtesAtivas.First();

// The sheet: CalculadorLayout places the copies and photo slots, Montador fills them.
LayoutFolha layout = moldura.CalcularLayout();
using var imagemArte = Imagens.AbrirArquivo(repositorio.CaminhoArte(evento, moldura))!;
var fotos = new[] { SKColors.SteelBlue, SKColors.IndianRed }.Select(cor =>
{
    var foto = new SKBitmap(1600, 1200);
    foto.Erase(cor);
    return foto;
}).ToList();
using SKBitmap folha = Montador.Montar(layout, imagemArte, fotos, espelhar: false);

string saida = Path.Combine(pasta, "folha.jpg");
File.WriteAllBytes(saida, Imagens.ParaJpeg(folha));
Console.WriteLine($"{moldura.FotosPorSessao} fotos por sessão, folha {folha.Width} x {folha.Height}: {saida}");
