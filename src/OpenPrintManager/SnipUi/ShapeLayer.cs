using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenPrintManager.Annotation;

namespace OpenPrintManager.SnipUi;

/// <summary>Camada das anotações sobre a tela congelada: as confirmadas e, por cima, a que está sendo desenhada.</summary>
public sealed class ShapeLayer : FrameworkElement
{
    /// <summary>
    /// This keeps a reference to the caller's sequence, not a copy. Changes to it show up on the
    /// next render.
    /// </summary>
    private IEnumerable<Shape> _committed = Array.Empty<Shape>();
    private Shape? _preview;
    private BitmapSource? _base;

    public void SetCommitted(IEnumerable<Shape> shapes, BitmapSource baseImage)
    {
        _committed = shapes;
        _base = baseImage;
        InvalidateVisual();
    }

    public void SetPreview(Shape? shape, BitmapSource baseImage)
    {
        _preview = shape;
        _base = baseImage;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn without a base image. The preview is drawn last, so it sits above the
        // committed shapes.
        if (_base is null) return;
        foreach (var s in _committed) ShapeRenderer.Draw(dc, s, _base);
        if (_preview is not null) ShapeRenderer.Draw(dc, _preview, _base);
    }
}
