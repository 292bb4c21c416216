using System.Windows;
using System.Windows.Media;

namespace OpenPrintManager.Annotation;

/// <summary>Uma anotação sobre a imagem, em pixels da imagem.</summary>
public sealed class Shape
{
    public ShapeKind Kind { get; set; }
    public Color Color { get; set; }
    public double Width { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<Point> Pts { get; set; } = new();
    public ArrowStyle ArrowStyle { get; set; }
    public Color? Fill { get; set; }
    // Mosaico: tamanho do bloco ou raio do desfoque.
    public int Level { get; set; }
    public bool Blur { get; set; }
    public bool Dashed { get; set; }
    // Texto: fonte, corpo em pixels (0 = pela espessura), estilo e contorno.
    public string? FontName { get; set; }
    public double PxSize { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Outline { get; set; }

    /// <summary>Cópia com a sua própria lista de pontos (histórico e desfazer guardam cópias).</summary>
    public Shape Clone()
    {
        var c = (Shape)MemberwiseClone();
        c.Pts = new List<Point>(Pts);
        return c;
    }
}
