using System.Windows;
using System.Windows.Media.Imaging;
using OpenPrintManager.Annotation;

namespace OpenPrintManager.Capture;

/// <summary>Tela congelada: a área de trabalho virtual inteira, em pixels físicos.</summary>
public sealed class Captured
{
    public required BitmapSource Image { get; init; }
    // Canto superior esquerdo da área de trabalho virtual.
    public int OriginX { get; init; }
    public int OriginY { get; init; }
    // Janelas visíveis em coordenadas da imagem, da frente para trás.
    public List<Rect> Windows { get; init; } = new();
    // Recortar e copiar: a primeira área escolhida já é copiada.
    public bool Copy { get; init; }
}

/// <summary>Um recorte anterior: a área, as anotações e o tamanho da tela em que foi feito.</summary>
public sealed class HistEntry
{
    public (Point A, Point B) Sel { get; init; }
    public List<Shape> Shapes { get; init; } = new();
    public (int, int) Dims { get; init; }
}
