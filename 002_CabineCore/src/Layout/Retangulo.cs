/*
 * Pixel rectangle on the sheet; Area multiplies width by height.
 */
namespace Cabine.Core.Layout;

/// Retângulo em pixels da folha (origem no canto superior esquerdo).
public readonly record struct Retangulo(int X, int Y, int Largura, int Altura)
{
    public int Area => Largura * Altura;
}
