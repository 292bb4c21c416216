/*
 * Draws annotation shapes onto a copy of a bitmap and tests whether a point hits a shape. Every
 * size is in image units: `Render` draws at 96 DPI on a canvas the size of the base image in
 * pixels, so one unit is one pixel. `Draw` picks a per-kind drawing routine, and most outlines go
 * through `Traco` so that dashes, caps and joins look the same everywhere. `Hit` rebuilds the same
 * geometry from the same size formulas, so any change to a drawing size has to be matched in the
 * hit-test branch. Mosaic and blur read pixels from a static cache of the base image, which is
 * reloaded only when a different bitmap reference arrives.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace OpenPrintManager.Annotation;

public static class ShapeRenderer
{
    // Cache de pixels para mosaico/desfoque — recalcular a cada redesenho deixava
    // o arrasto travado em áreas grandes.
    private static BitmapSource? _pxFonte;
    /// <summary>
    /// Holds the Bgra32 bytes of `_pxFonte` in row-major order. `_pxPasso` is the byte count of one
    /// row (width × 4), and `_pxLarg`/`_pxAltura` are the limits that the mosaic and blur
    /// rectangles are clamped to.
    /// </summary>
    private static byte[] _px = Array.Empty<byte>();
    private static int _pxLarg;
    private static int _pxAltura;
    private static int _pxPasso;

    // Tamanho do texto em pixels — mesma fórmula em toda a aplicação.
    public static double TextPx(double width) => 12 + width * 3;

    // Raio do balão de uma forma numerada em unidades da imagem.
    public static double MarkerR(double width) => 9 + width * 2;

    // Largura do traço de destaque em unidades da imagem.
    public static double HighlightW(double width) => width * 4 + 6;

    /// <summary>
    /// Turns CRLF into LF, splits on LF and drops one trailing empty piece, so "a\n" counts as one
    /// line. A null or empty string gives zero lines, not one empty line.
    /// </summary>
    static List<string> SplitLines(string s)
    {
        var a = new List<string>((s ?? "").Replace("\r\n", "\n").Split('\n'));
        if (a.Count > 0 && a[a.Count - 1].Length == 0) a.RemoveAt(a.Count - 1);
        return a;
    }

    /// <summary>
    /// The default face, also used by `TextSize(string, double)` and the marker digits, whatever
    /// font the shape names.
    /// </summary>
    static readonly Typeface Fonte = new("Segoe UI");

    /// <summary>
    /// The last argument is `pixelsPerDip` 1.0, so `px` is measured in image units and does not
    /// scale with the screen.
    /// </summary>
    static FormattedText Formatado(string s, double px, Brush pincel)
        => new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                             FlowDirection.LeftToRight, Fonte, px, pincel, 1.0);

    /// <summary>
    /// The width is the widest line, with a floor of 4, and each line takes 1.25 × px of height. At
    /// least one line's height is always reserved, so an empty string still gets a box that can be
    /// clicked.
    /// </summary>
    public static Point TextSize(string s, double px)
    {
        var linhas = SplitLines(s);
        double larg = 0;
        foreach (var l in linhas) larg = Math.Max(larg, Formatado(l, px, Brushes.Black).Width);
        double alt = Math.Max(linhas.Count * px * 1.25, px * 1.25);
        return new Point(Math.Max(larg, 4), alt);
    }

    /// <summary>
    /// A positive `PxSize` overrides the size derived from the width. Otherwise, for example, a
    /// width of 2 gives 12 + 2 × 3 = 18 px.
    /// </summary>
    public static double TextoPx(Shape s) => s.PxSize > 0 ? s.PxSize : TextPx(s.Width);

    /// <summary>
    /// A null or empty family falls back to Segoe UI. Bold and italic map straight to the WPF
    /// weight and style.
    /// </summary>
    public static Typeface Tipo(string? familia, bool negrito, bool italico)
        => new(new FontFamily(string.IsNullOrEmpty(familia) ? "Segoe UI" : familia),
               italico ? FontStyles.Italic : FontStyles.Normal,
               negrito ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Uses the same measuring rules as the string overload but with the shape's own face and size.
    /// Drawing and hit-testing both use this box, so they agree on where the text sits.
    /// </summary>
    public static Point TextSize(Shape s)
    {
        var tp = Tipo(s.FontName, s.Bold, s.Italic);
        double px = TextoPx(s);
        var linhas = SplitLines(s.Text);
        double larg = 0;
        foreach (var l in linhas)
            larg = Math.Max(larg, new FormattedText(l, System.Globalization.CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight, tp, px, Brushes.Black, 1.0).Width);
        double alt = Math.Max(linhas.Count * px * 1.25, px * 1.25);
        return new Point(Math.Max(larg, 4), alt);
    }

    static void DesenharTextoShape(DrawingContext dc, Shape s, Point o, System.Windows.Media.Color c)
    {
        var tp = Tipo(s.FontName, s.Bold, s.Italic);
        double px = TextoPx(s);
        var pincel = Pincel(c);
        // Computes luma with the 0.299/0.587/0.114 weights on a 0–1 scale. Above 0.55 the outline
        // is black, otherwise white. For yellow (255,255,0) the value is (76.2 + 149.7) / 255 ≈
        // 0.886, which gives a black outline.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        var pincelContorno = Pincel(lum > 0.55 ? System.Windows.Media.Colors.Black : System.Windows.Media.Colors.White);
        var linhas = SplitLines(s.Text);

        // The optional background is a rounded box padded by max(2, 0.2·px) on the sides and by
        // less above and below. At px 18 the padding is 3.6 sideways and 1.44 vertically, with a
        // corner radius of 1.8.
        if (s.Fill is { } f)
        {
            var caixa = TextSize(s);
            double pad = Math.Max(2, px * 0.2);
            dc.DrawRoundedRectangle(Pincel(f), null,
                new Rect(o.X - pad, o.Y - pad * 0.4, caixa.X + pad * 2, caixa.Y + pad * 0.8),
                pad * 0.5, pad * 0.5);
        }

        for (int i = 0; i < linhas.Count; i++)
        {
            // An empty line draws nothing, but `i` still advances, so the lines after a blank one
            // keep their 1.25·px spacing.
            if (linhas[i].Length == 0) continue;
            var ft = new FormattedText(linhas[i], System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tp, px, pincel, 1.0);
            var p = new Point(o.X, o.Y + i * px * 1.25);
            if (s.Outline)
            {
                // Contorno desenhado atrás do texto — mantém a cor do usuário legível
                // sobre qualquer fundo.
                var pen = new System.Windows.Media.Pen(pincelContorno, Math.Max(2, px / 7))
                    { LineJoin = PenLineJoin.Round };
                // The stroke is drawn before the glyphs, so the filled text covers the inner half
                // of the pen. Only the outer half shows as a halo.
                dc.DrawGeometry(null, pen, ft.BuildGeometry(p));
            }
            dc.DrawText(ft, p);
        }
    }

    /// <summary>
    /// Plain multi-line text in the default face, using the same 1.25·px line step and skipping
    /// empty lines.
    /// </summary>
    static void DesenharTexto(DrawingContext dc, string s, double x, double y, double px, System.Windows.Media.Color c)
    {
        var linhas = SplitLines(s);
        var pincel = Pincel(c);
        for (int i = 0; i < linhas.Count; i++)
        {
            if (linhas[i].Length == 0) continue;
            dc.DrawText(Formatado(linhas[i], px, pincel), new Point(x, y + i * px * 1.25));
        }
    }

    public static void Draw(DrawingContext dc, Shape s, BitmapSource baseImage)
    {
        // Kinds with a `when pts.Count > 1` guard match nothing when they have a single point, so
        // such shapes are not drawn. Pen, highlight, text and marker need only one point.
        var pts = s.Pts;
        if (pts.Count == 0) return;
        var cor = s.Color;

        switch (s.Kind)
        {
            case ShapeKind.Rect when pts.Count > 1:
                DesenharRetangulo(dc, pts[0], pts[1], s.Width, cor, s.Fill, s.Dashed);
                break;
            case ShapeKind.Ellipse when pts.Count > 1:
                DesenharElipse(dc, pts[0], pts[1], s.Width, cor, s.Fill, s.Dashed);
                break;
            case ShapeKind.Line when pts.Count > 1:
                Traco(dc, pts, s.Width, cor, s.Dashed);
                break;
            case ShapeKind.Pen:
                Traco(dc, pts, s.Width, cor);
                break;
            case ShapeKind.Highlight:
                // Alpha 110 of 255 makes the highlight about 43% opaque, and `HighlightW` widens
                // the stroke, e.g. width 2 gives 2 × 4 + 6 = 14.
                Traco(dc, pts, HighlightW(s.Width), System.Windows.Media.Color.FromArgb(110, cor.R, cor.G, cor.B));
                break;
            case ShapeKind.Arrow when pts.Count > 1:
                // `pts[^1]` is the last point, so an arrow whose list holds more than two points
                // is still drawn straight from its first point to its last.
                if (s.ArrowStyle == ArrowStyle.Numbered)
                    DesenharSetaNumerada(dc, pts[0], pts[^1], s.Width, s.Text, cor, s.Dashed);
                else
                    DesenharSeta(dc, pts[0], pts[^1], s.Width, cor, s.ArrowStyle, s.Dashed);
                break;
            case ShapeKind.Text:
                DesenharTextoShape(dc, s, pts[0], cor);
                break;
            case ShapeKind.Marker:
                DesenharMarcador(dc, pts[0], s.Text, s.Width, cor);
                break;
            case ShapeKind.TextMarker when pts.Count > 1:
                // A superfície fica translúcida para o texto digitado continuar lendo.
                dc.DrawRectangle(Pincel(System.Windows.Media.Color.FromArgb(150, cor.R, cor.G, cor.B)), null, new Rect(pts[0], pts[1]));
                break;
            case ShapeKind.Mosaic when pts.Count > 1:
                // With no positive `Level`, blur uses a radius of 8 and mosaic a block size of 6 +
                // 2 × width, e.g. 10 for width 2.
                if (s.Blur)
                    DesenharDesfoque(dc, pts[0], pts[1], s.Level > 0 ? s.Level : 8, baseImage);
                else
                    DesenharMosaico(dc, pts[0], pts[1], s.Level > 0 ? s.Level : (int)(6 + s.Width * 2), baseImage);
                break;
        }
    }

    /// <summary>Renderiza a imagem base com as anotações por cima.</summary>
    public static BitmapSource Render(BitmapSource baseImage, IEnumerable<Shape> shapes)
    {
        // The canvas size is the base image's pixel size and it is drawn at 96 DPI, so shape
        // coordinates map one-to-one to output pixels whatever the source DPI is.
        int w = baseImage.PixelWidth, h = baseImage.PixelHeight;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(baseImage, new Rect(0, 0, w, h));
            // Shapes are drawn in enumeration order, so later shapes cover earlier ones. Mosaic
            // and blur still sample the bare base image, not the annotations beneath them.
            foreach (var s in shapes) Draw(dc, s, baseImage);
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // `Freeze` makes the result immutable, so it can be read on other threads.
        rtb.Freeze();
        return rtb;
    }

    static SolidColorBrush Pincel(System.Windows.Media.Color c)
    {
        // Each brush is frozen right after it is created, which lets WPF skip change tracking for
        // it.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // Caminho feito de uma sequência de pontos, com bolinha no ponto único.
    static void Traco(DrawingContext dc, IList<System.Windows.Point> pts, double w, System.Windows.Media.Color c, bool dash = false)
    {
        // A pen thickness of 2r with r ≥ 0.5 keeps a width-0 stroke one unit thick instead of
        // invisible.
        if (pts.Count == 0) return;
        double r = Math.Max(w / 2, 0.5);
        var pincel = Pincel(c);
        if (pts.Count == 1)
        {
            // A single point, such as a click with no drag, becomes a filled dot with the stroke's
            // diameter.
            dc.DrawEllipse(pincel, null, pts[0], r, r);
            return;
        }
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(pts[0], false, false);
            for (int i = 1; i < pts.Count; i++) ctx.LineTo(pts[i], true, false);
        }
        geo.Freeze();
        var pen = new System.Windows.Media.Pen(pincel, r * 2)
        {
            StartLineCap = dash ? PenLineCap.Flat : PenLineCap.Round,
            EndLineCap = dash ? PenLineCap.Flat : PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // WPF measures dash lengths in multiples of the pen thickness, so the pattern is 2.4
        // widths on and 1.8 off at any width.
        if (dash) pen.DashStyle = new System.Windows.Media.DashStyle(new double[] { 2.4, 1.8 }, 0);
        pen.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    static void DesenharRetangulo(DrawingContext dc, System.Windows.Point a, System.Windows.Point b,
                                  double w, System.Windows.Media.Color c, System.Windows.Media.Color? fundo, bool dash)
    {
        if (fundo is { } f) dc.DrawRectangle(Pincel(f), null, new Rect(a, b));
        // The outline is a closed five-point polyline starting and ending at `a`, so it goes
        // through `Traco` and gets the same dashes and round joins as lines. A width of 0 leaves
        // only the fill.
        if (w > 0) Traco(dc, new[] { a, new System.Windows.Point(b.X, a.Y), b, new System.Windows.Point(a.X, b.Y), a }, w, c, dash);
    }

    static void DesenharElipse(DrawingContext dc, System.Windows.Point a, System.Windows.Point b,
                               double w, System.Windows.Media.Color c, System.Windows.Media.Color? fundo, bool dash)
    {
        if (fundo is { } f)
        {
            double cx = (a.X + b.X) / 2, cy = (a.Y + b.Y) / 2;
            // The fill is an exact ellipse in the box from `a` to `b`. The outline comes from the
            // 96-segment polygon of `ElipsePts`, which gives the same shape.
            dc.DrawEllipse(Pincel(f), null, new System.Windows.Point(cx, cy), Math.Abs(b.X - a.X) / 2, Math.Abs(b.Y - a.Y) / 2);
        }
        if (w > 0) Traco(dc, ElipsePts(a, b), w, c, dash);
    }

    static void DesenharSeta(DrawingContext dc, System.Windows.Point a, System.Windows.Point b,
                             double w, System.Windows.Media.Color c, ArrowStyle st, bool dash)
    {
        // Gives the unit direction from tail to tip. A zero-length arrow comes back as (0,0), and
        // then nothing is drawn.
        var (ux, uy) = Unitario(a, b);
        if (ux == 0 && uy == 0) return;
        if (st is ArrowStyle.Taper or ArrowStyle.Wedge)
        {
            DesenharConica(dc, a, b, ux, uy, w, c, st == ArrowStyle.Taper);
            return;
        }
        // For the Head style at width 3, the head is 6 + 3 × 2 = 12 long and 12 × 0.38 = 4.56 wide
        // on each side of the axis.
        double head = ComprimentoCabeca(st, w);
        double meia = MeiaCabeca(st, head);
        bool dupla = st == ArrowStyle.Double;
        bool vazada = st == ArrowStyle.Outline;

        // The shaft stops at the base of the head, not at the tip, so its round cap cannot poke
        // past the point of the head. A double arrow also starts the shaft one head length in from
        // `a`.
        var baseCab = new System.Windows.Point(b.X - head * ux, b.Y - head * uy);
        var inicio = dupla ? new System.Windows.Point(a.X + head * ux, a.Y + head * uy) : a;
        Traco(dc, new[] { inicio, baseCab }, w, c, dash); // mesmo da seta dupla, que tem cabeça nas duas pontas

        var pincel = Pincel(c);
        // (-uy, ux) is the left-hand normal of the direction, which `DesenharCabeca` uses to
        // spread the base corners.
        DesenharCabeca(dc, b, baseCab, meia, -uy, ux, vazada, w, c, pincel);
        if (dupla) DesenharCabeca(dc, a, inicio, meia, -uy, ux, vazada, w, c, pincel);

        if (st == ArrowStyle.Origin)
        {
            double r = RaioOrigem(w);
            // The origin ring is a stroked circle of radius 4 + 0.5·w, e.g. 5.5 at width 3, with a
            // pen of at least 1.5.
            dc.DrawEllipse(null, new System.Windows.Media.Pen(pincel, Math.Max(1.5, w * 0.8)), a, r, r);
        }
    }

    static void DesenharCabeca(DrawingContext dc, System.Windows.Point ponta, System.Windows.Point baseCab,
                               double meia, double px, double py, bool vazada,
                               double w, System.Windows.Media.Color c, System.Windows.Media.Brush pincel)
    {
        // The two base corners sit `meia` units on either side of `baseCab` along the normal
        // (`px`, `py`). Together with `ponta` they form an isosceles triangle.
        var e1 = new System.Windows.Point(baseCab.X + meia * px, baseCab.Y + meia * py);
        var e2 = new System.Windows.Point(baseCab.X - meia * px, baseCab.Y - meia * py);
        // A hollow head is traced as a closed triangle with at least a 1-unit pen, so it shows
        // even at width 0.
        if (vazada) { Traco(dc, new[] { e1, ponta, e2, e1 }, Math.Max(w, 1), c); return; }
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(ponta, true, true);
            ctx.LineTo(e1, true, false);
            ctx.LineTo(e2, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(pincel, null, geo);
    }

    /// <summary>
    /// Half-width of the tapered tail or wedge body, with a floor of 1.5, e.g. 2.2 at width 2.
    /// </summary>
    static double MeiaConica(double w) => Math.Max(1.5, w * 1.1);

    static void DesenharConica(DrawingContext dc, System.Windows.Point a, System.Windows.Point b,
                               double ux, double uy, double w, System.Windows.Media.Color c, bool comCabeca)
    {
        double t = MeiaConica(w);
        double px = -uy, py = ux;
        var pincel = Pincel(c);

        // Taper draws a tail triangle that widens from a point at `a` to 2t at the head base, then
        // a filled head at least 1.4t wide on each side so it stands out from the tail.
        if (comCabeca)
        {
            double head = ComprimentoCabeca(ArrowStyle.Taper, w);
            double meia = MeiaCabeca(ArrowStyle.Taper, head);
            double comp = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // The head is capped at 60% of the arrow's length. At width 2 the head is 16, so a
            // 20-unit arrow gets a 12-unit head and keeps a visible tail.
            head = Math.Min(head, comp * 0.6);

            var baseCab = new System.Windows.Point(b.X - head * ux, b.Y - head * uy);
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(a, true, true);
                ctx.LineTo(new System.Windows.Point(baseCab.X + t * px, baseCab.Y + t * py), true, false);
                ctx.LineTo(new System.Windows.Point(baseCab.X - t * px, baseCab.Y - t * py), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(pincel, null, geo);
            DesenharCabeca(dc, b, baseCab, Math.Max(meia, t * 1.4), px, py, false, w, c, pincel);
            return;
        }

        // Wedge has no head: the triangle widens to 2t at `b`, and the disc of radius t at `b`
        // rounds the wide end.
        var g2 = new StreamGeometry();
        using (var ctx = g2.Open())
        {
            ctx.BeginFigure(a, true, true);
            ctx.LineTo(new System.Windows.Point(b.X + t * px, b.Y + t * py), true, false);
            ctx.LineTo(new System.Windows.Point(b.X - t * px, b.Y - t * py), true, false);
        }
        g2.Freeze();
        dc.DrawGeometry(pincel, null, g2);
        dc.DrawEllipse(pincel, null, b, t, t);
    }

    static void DesenharSetaNumerada(DrawingContext dc, System.Windows.Point a, System.Windows.Point b,
                                     double w, string texto, System.Windows.Media.Color c, bool dash)
    {
        var (ux, uy) = Unitario(a, b);
        // A zero-length numbered arrow skips the shaft and head and shows only the numbered
        // marker.
        if (ux != 0 || uy != 0)
        {
            double head = ComprimentoCabeca(ArrowStyle.Big, w);
            double meia = MeiaCabeca(ArrowStyle.Big, head);
            var baseCab = new System.Windows.Point(b.X - head * ux, b.Y - head * uy);
            Traco(dc, new[] { a, baseCab }, w, c, dash);
            DesenharCabeca(dc, b, baseCab, meia, -uy, ux, false, w, c, Pincel(c));
        }
        // The marker is drawn last, centred on the tail, so it covers the start of the shaft.
        DesenharMarcador(dc, a, texto, w, c);
    }

    static void DesenharMarcador(DrawingContext dc, System.Windows.Point centro, string texto, double width, System.Windows.Media.Color c)
    {
        // At width 2 the bubble radius is 13, so the label is 15.6 px.
        double r = MarkerR(width);
        dc.DrawEllipse(Pincel(c), null, centro, r, r);
        // Tamanho calculado para ocupar a maior parte do balão.
        double px = r * 1.2;
        var ft = Formatado(texto, px, Brushes.White);
        double x = centro.X - ft.Width / 2;
        // Puts the text baseline 0.35·px below the centre, which roughly centres digit glyphs
        // vertically. At px 15.6 the baseline is 5.46 units below the centre.
        double y = centro.Y - (ft.Baseline - px * 0.35);
        dc.DrawText(ft, new System.Windows.Point(x, y));
    }

    // Desfoque gaussiano aproximado com três passes de caixa — a leitura tem de
    // ficar genuinamente turva, não só pixelizada.
    static void DesenharDesfoque(DrawingContext dc, System.Windows.Point p0, System.Windows.Point p1, int raio, BitmapSource baseImage)
    {
        GarantirPixels(baseImage);
        // The corners are normalised and clamped to the image, so a drag in any direction or off
        // the edge gives a valid rectangle. An empty result draws nothing.
        int x0 = Limitar(Math.Min(p0.X, p1.X), _pxLarg), x1 = Limitar(Math.Max(p0.X, p1.X), _pxLarg);
        int y0 = Limitar(Math.Min(p0.Y, p1.Y), _pxAltura), y1 = Limitar(Math.Max(p0.Y, p1.Y), _pxAltura);
        int w = x1 - x0, h = y1 - y0;
        if (w < 1 || h < 1) return;
        raio = Math.Max(1, raio);

        // Holds three float channels per pixel in the cache's B, G, R order, and that order is
        // kept when writing back. Alpha is dropped, and the output is fully opaque.
        var a = new float[w * h * 3]; var b = new float[w * h * 3];
        for (int yy = 0; yy < h; yy++)
        {
            for (int xx = 0; xx < w; xx++)
            {
                int i = (y0 + yy) * _pxPasso + (x0 + xx) * 4;
                int o = (yy * w + xx) * 3;
                a[o] = _px[i]; a[o + 1] = _px[i + 1]; a[o + 2] = _px[i + 2];
            }
        }
        // Each pass runs horizontally from `a` into `b`, then vertically from `b` back into `a`,
        // so after three passes the result is in `a`. Three box passes approximate a Gaussian.
        for (int pass = 0; pass < 3; pass++) { CaixaH(a, b, w, h, raio); CaixaV(b, a, w, h, raio); }

        var destino = new byte[w * h * 4];
        for (int i = 0, n = w * h; i < n; i++)
        {
            destino[i * 4] = (byte)Math.Clamp(a[i * 3], 0, 255);
            destino[i * 4 + 1] = (byte)Math.Clamp(a[i * 3 + 1], 0, 255);
            destino[i * 4 + 2] = (byte)Math.Clamp(a[i * 3 + 2], 0, 255);
            destino[i * 4 + 3] = 255;
        }
        // The patch is made as a frozen Bgra32 bitmap and drawn at (x0, y0) at its own pixel size,
        // exactly over the region it was taken from.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, destino, w * 4);
        bmp.Freeze();
        dc.DrawImage(bmp, new Rect(x0, y0, w, h));
    }

    // Box blur com média deslizante; o var s guarda a soma de cada canal.
    static void CaixaH(float[] src, float[] dst, int w, int h, int r)
    {
        // Each row and channel keeps a running sum over a window of 2r+1 samples. Indices outside
        // the row are clamped, so edge pixels are repeated.
        for (int y = 0; y < h; y++)
        {
            for (int ch = 0; ch < 3; ch++)
            {
                var s = 0.0;
                int row = y * w;
                // This is the window for x = 0. For the row [10,20,30] with r = 1, the sum is
                // 10+10+20 = 40, which gives 13.33. Adding index 2 and dropping index 0 (clamped
                // from -1) gives 60, or 20. Then 80, or 26.67.
                for (int k = -r; k <= r; k++) s += src[(row + Math.Clamp(k, 0, w - 1)) * 3 + ch];
                for (int x = 0; x < w; x++)
                {
                    dst[(row + x) * 3 + ch] = (float)(s / (2 * r + 1));
                    // After writing x, the window slides right by adding sample x+r+1 and removing
                    // x−r. This keeps the cost per pixel fixed whatever the radius is.
                    s += src[(row + Math.Clamp(x + r + 1, 0, w - 1)) * 3 + ch]
                       - src[(row + Math.Clamp(x - r, 0, w - 1)) * 3 + ch];
                }
            }
        }
    }

    static void CaixaV(float[] src, float[] dst, int w, int h, int r)
    {
        // This is the vertical counterpart of `CaixaH`: it walks each column with the same clamped
        // sliding sum over rows.
        for (int x = 0; x < w; x++)
        {
            for (int ch = 0; ch < 3; ch++)
            {
                var s = 0.0;
                for (int k = -r; k <= r; k++) s += src[(Math.Clamp(k, 0, h - 1) * w + x) * 3 + ch];
                for (int y = 0; y < h; y++)
                {
                    dst[(y * w + x) * 3 + ch] = (float)(s / (2 * r + 1));
                    s += src[(Math.Clamp(y + r + 1, 0, h - 1) * w + x) * 3 + ch]
                       - src[(Math.Clamp(y - r, 0, h - 1) * w + x) * 3 + ch];
                }
            }
        }
    }

    // Mosaico a partir da imagem original: cada bloco vira a média das suas cores.
    static void DesenharMosaico(DrawingContext dc, System.Windows.Point p0, System.Windows.Point p1, int bloco, BitmapSource baseImage)
    {
        GarantirPixels(baseImage);
        int x0 = Limitar(Math.Min(p0.X, p1.X), _pxLarg), x1 = Limitar(Math.Max(p0.X, p1.X), _pxLarg);
        int y0 = Limitar(Math.Min(p0.Y, p1.Y), _pxAltura), y1 = Limitar(Math.Max(p0.Y, p1.Y), _pxAltura);
        // Blocks are laid out from the region's top-left corner. Blocks in the last column and row
        // are cut at the clamped edge and averaged over only the pixels they cover.
        int b = Math.Max(1, bloco);

        for (int y = y0; y < y1; y += b)
        {
            for (int x = x0; x < x1; x += b)
            {
                int xe = Math.Min(x + b, x1), ye = Math.Min(y + b, y1);
                long r = 0, g = 0, bl = 0; int n = 0;
                for (int yy = y; yy < ye; yy++)
                    for (int xx = x; xx < xe; xx++)
                    {
                        int o = yy * _pxPasso + xx * 4;
                        // The cache is in Bgra32 order, so byte 0 is blue and byte 2 is red. The
                        // averages use integer division and round down.
                        bl += _px[o]; g += _px[o + 1]; r += _px[o + 2]; n++;
                    }
                if (n == 0) continue;
                var cor = System.Windows.Media.Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(bl / n));
                dc.DrawRectangle(Pincel(cor), null, new Rect(x, y, xe - x, ye - y));
            }
        }
    }

    /// <summary>
    /// Clamps to [0, max] and truncates. For example, -3.7 gives 0, 50.9 gives 50, and 120.9 with
    /// max 100 gives 100.
    /// </summary>
    static int Limitar(double v, int max) => (int)Math.Min(Math.Max(v, 0), max);

    static void GarantirPixels(BitmapSource src)
    {
        // The cache is keyed on the bitmap's reference, not its contents. Passing the same object
        // again reuses the bytes already converted.
        if (_pxFonte == src) return;
        // Converting to Bgra32 fixes the byte layout, which the mosaic and blur index directly,
        // whatever the source format is.
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        int passo = w * 4;
        var px = new byte[passo * h];
        conv.CopyPixels(px, passo, 0);
        // All five cache fields are replaced together, so the size and stride always match the
        // buffer.
        _pxFonte = src; _px = px; _pxLarg = w; _pxAltura = h; _pxPasso = passo;
    }

    // Comprimento e meia-largura da cabeça, em unidades da imagem.
    static double ComprimentoCabeca(ArrowStyle st, double w) => st switch
    {
        ArrowStyle.Big => 10 + w * 3,      // cabeça bem maior que o traço
        ArrowStyle.Taper => 10 + w * 3,    // mesma cabeça da Big; a cauda afunilada é desenhada separada
        ArrowStyle.Numbered => 10 + w * 3, // cabeça da Big
        ArrowStyle.Outline => 8 + w * 2.4, // vazada, mas da mesma ordem de grandeza
        _ => 6 + w * 2,                    // Head / Double / Origin
    };

    /// <summary>
    /// The ratio is applied to the head length from `ComprimentoCabeca`. Big, Taper and Numbered
    /// heads are as wide as they are long, counting both sides.
    /// </summary>
    static double MeiaCabeca(ArrowStyle st, double comp) => st switch
    {
        ArrowStyle.Big => comp * 0.5,
        ArrowStyle.Taper => comp * 0.5,
        ArrowStyle.Numbered => comp * 0.5,
        ArrowStyle.Outline => comp * 0.42,
        _ => comp * 0.38,
    };

    /// <summary>
    /// Radius of the ring drawn at the tail of an Origin arrow. `HitSeta` uses it too.
    /// </summary>
    static double RaioOrigem(double w) => 4 + w * 0.5;

    static (double ux, double uy) Unitario(System.Windows.Point a, System.Windows.Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double comp = Math.Sqrt(dx * dx + dy * dy);
        // Lengths below 1e-9 count as a point. The (0,0) result is the signal that the callers
        // check before building a head.
        if (comp < 1e-9) return (0, 0);
        return (dx / comp, dy / comp);
    }

    static List<System.Windows.Point> ElipsePts(System.Windows.Point a, System.Windows.Point b)
    {
        double cx = (a.X + b.X) / 2, cy = (a.Y + b.Y) / 2;
        double rx = Math.Abs(b.X - a.X) / 2, ry = Math.Abs(b.Y - a.Y) / 2;
        // 96 segments, with the point at angle 2π repeating the first, so the polyline closes. It
        // starts at the right-hand extreme and, with y pointing down, runs clockwise on screen.
        const int n = 96;
        var pts = new List<System.Windows.Point>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double ang = i / (double)n * Math.PI * 2;
            pts.Add(new System.Windows.Point(cx + rx * Math.Cos(ang), cy + ry * Math.Sin(ang)));
        }
        return pts;
    }

    public static bool Hit(Shape s, System.Windows.Point p, double tol)
    {
        var pts = s.Pts;
        if (pts.Count == 0) return false;
        switch (s.Kind)
        {
            // A numbered arrow is also hit inside its tail marker, plus the tolerance.
            case ShapeKind.Arrow when pts.Count > 1:
                if (s.ArrowStyle == ArrowStyle.Numbered)
                    return HitSeta(s, p, tol) || Distancia(p, pts[0]) <= MarkerR(s.Width) + tol;
                return HitSeta(s, p, tol);
            // An arrow with only one point is tested as a stroke.
            case ShapeKind.Arrow:
            case ShapeKind.Line:
            case ShapeKind.Pen:
            case ShapeKind.Highlight:
                return HitTraco(s, p, tol);
            // A rectangle or ellipse with one point does not match here and falls to `default`,
            // which returns false.
            case ShapeKind.Rect when pts.Count > 1:
            case ShapeKind.Ellipse when pts.Count > 1:
                return HitForma(s, p, tol);
            case ShapeKind.Text:
                var o = TextSize(s);
                return Dentro(p, pts[0].X, pts[0].Y, o.X, o.Y, tol);
            case ShapeKind.Marker:
                return Distancia(p, pts[0]) <= MarkerR(s.Width) + tol;
            default:
                // The default covers box kinds such as text markers and mosaics. It tests the
                // normalised bounding box from the first two points, enlarged by the tolerance.
                if (pts.Count > 1)
                {
                    var a = pts[0]; var b = pts[1];
                    return Dentro(p, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                 Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y), tol);
                }
                return false;
        }
    }

    static bool HitSeta(Shape s, System.Windows.Point p, double tol)
    {
        var a = s.Pts[0]; var b = s.Pts[s.Pts.Count - 1];
        // The checks run from cheapest to widest. The origin ring counts as a filled disc, a Wedge
        // is tested only against its body, and a Taper body counts when within 0.6 of its
        // half-width.
        if (s.ArrowStyle == ArrowStyle.Origin && Distancia(p, a) <= RaioOrigem(s.Width) + tol) return true;
        if (s.ArrowStyle == ArrowStyle.Wedge)
            return DistSeg(p, a, b) <= MeiaConica(s.Width) + tol;
        if (s.ArrowStyle == ArrowStyle.Taper
            && DistSeg(p, a, b) <= MeiaConica(s.Width) * 0.6 + tol) return true;
        if (HitTraco(s, p, tol)) return true; // o corpo cobre cauda→base da cabeça
        var (ux, uy) = Unitario(a, b);
        if (ux == 0 && uy == 0) return false;
        double head = ComprimentoCabeca(s.ArrowStyle, s.Width);
        double meia = MeiaCabeca(s.ArrowStyle, head) + tol;
        var baseCab = new System.Windows.Point(b.X - head * ux, b.Y - head * uy);
        // The head is approximated as a band of half-width `meia` + tol around the segment from
        // the tip to the head base.
        if (DistSeg(p, b, baseCab) <= meia) return true;
        if (s.ArrowStyle == ArrowStyle.Double)
        {
            // A double arrow's second head runs from `a` one head length along the axis, as in
            // `DesenharSeta`.
            var outraBase = new System.Windows.Point(a.X + head * ux, a.Y + head * uy);
            return DistSeg(p, a, outraBase) <= meia;
        }
        return false;
    }

    static bool HitTraco(Shape s, System.Windows.Point p, double tol)
    {
        var pts = s.Pts;
        // A highlight uses the same widened stroke that `Draw` paints, so the whole visible band
        // can be clicked.
        double w = s.Kind == ShapeKind.Highlight ? HighlightW(s.Width) : s.Width;
        if (pts.Count == 1) return Distancia(p, pts[0]) <= w / 2 + tol;
        for (int i = 0; i + 1 < pts.Count; i++)
            if (DistSeg(p, pts[i], pts[i + 1]) <= w / 2 + tol) return true;
        return false;
    }

    static bool HitForma(Shape s, System.Windows.Point p, double tol)
    {
        var a = s.Pts[0]; var b = s.Pts[1];
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        double w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
        // A filled shape is hit anywhere inside it. An unfilled one is hit only within half the
        // stroke width plus the tolerance of its outline.
        if (s.Fill is System.Windows.Media.Color)
        {
            // Indicador oval: vale o interior do oval, não a caixa.
            if (s.Kind == ShapeKind.Ellipse)
            {
                double rx = w / 2 + tol, ry = h / 2 + tol;
                if (rx <= 0 || ry <= 0) return false;
                // This is the normalised ellipse equation with radii grown by `tol`. For a 100×50
                // box with tol 5 the radii are 55 and 30, and a point is inside when dx² + dy² ≤
                // 1.
                double dx = (p.X - (x + w / 2)) / rx, dy = (p.Y - (y + h / 2)) / ry;
                return dx * dx + dy * dy <= 1;
            }
            return Dentro(p, x, y, w, h, tol);
        }
        // Rebuilds the same outline polyline that drawing uses, so outline hits follow the drawn
        // line exactly.
        var linha = s.Kind == ShapeKind.Ellipse
            ? ElipsePts(a, b)
            : new List<System.Windows.Point>
            {
                a, new System.Windows.Point(b.X, a.Y), b, new System.Windows.Point(a.X, b.Y), a,
            };
        double meioTraco = s.Width / 2 + tol;
        for (int i = 0; i + 1 < linha.Count; i++)
            if (DistSeg(p, linha[i], linha[i + 1]) <= meioTraco) return true;
        return false;
    }

    /// <summary>
    /// All edges are inclusive, and the box is enlarged by `tol` on every side.
    /// </summary>
    static bool Dentro(System.Windows.Point p, double x, double y, double w, double h, double tol)
        => p.X >= x - tol && p.X <= x + w + tol && p.Y >= y - tol && p.Y <= y + h + tol;

    static double Distancia(System.Windows.Point p, System.Windows.Point q)
    {
        double dx = p.X - q.X, dy = p.Y - q.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    static double DistSeg(System.Windows.Point p, System.Windows.Point a, System.Windows.Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // Projects `p` onto the segment and clamps it to the ends. For a = (0,0), b = (10,0), p =
        // (15,3), t = 1.5 becomes 1, so the distance is √34 ≈ 5.83. A zero-length segment measures
        // to `a`.
        double t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        return Distancia(p, new System.Windows.Point(a.X + dx * t, a.Y + dy * t));
    }
}
