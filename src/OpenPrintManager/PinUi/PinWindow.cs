using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenPrintManager.Core;

namespace OpenPrintManager.PinUi;

/// <summary>
/// Always-on-top frameless window showing one captured image.
/// Direction: drag moves; double-click closes if the setting is on; middle click
/// resets size and opacity; wheel zooms (floored so the image does not vanish);
/// Ctrl+wheel changes opacity; rotate / mirror reshape the window.
/// </summary>
public sealed class PinWindow : Window
{
    private const double ShadowMargin = 8;            // margin reserved for the drop shadow
    private const double MinSidePx = 20;              // smallest allowed image side
    private const double MinScale = 0.1;
    private const double MaxScale = 8.0;
    private const double MinOpacity = 0.1;

    private readonly Settings _st;
    private readonly double _dpi;
    private readonly Image _view;
    private BitmapSource _image;
    private double _scale = 1.0;
    private double _opacity = 1.0;

    /// <summary>The image this window displays.</summary>
    public BitmapSource Image => _image;

    /// <summary>Fired when the window closes; lets the manager drop the last reference.</summary>
    public event Action<PinWindow>? PinClosed;

    public int Group { get; }

    public PinWindow(BitmapSource img, Settings st, Point? pos, int group)
    {
        _st = st;
        Group = group;
        // The source is frozen up front. Reshape later wraps it in a TransformedBitmap, which is
        // also frozen.
        _image = Frozen(img);
        _dpi = DpiScale();

        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None. With the transparent background,
        // this lets the drop shadow show outside the frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Title = "OpenPrintManager — imagem fixada";

        _view = new Image { Stretch = Stretch.Fill, Source = _image };
        // The margin is one less than ShadowMargin because the 1 px border fills that last pixel.
        // The image therefore sits exactly ShadowMargin in from the window edge.
        var frame = new System.Windows.Controls.Border
        {
            Margin = new Thickness(ShadowMargin - 1),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(160, 0, 120, 255)),
            Child = _view,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 8, ShadowDepth = 0,
                Opacity = 0.45
            }
        };
        Content = frame;
        ContextMenu = BuildMenu();

        if (pos.HasValue)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // pos is where the image's top-left should land, so the window is shifted up and left
            // by the shadow margin.
            Left = pos.Value.X - ShadowMargin;
            Top = pos.Value.Y - ShadowMargin;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        MouseLeftButtonDown += OnLeftDown;
        MouseDown += OnMouseDown;
        MouseWheel += OnWheel;
        KeyDown += OnKey;

        // Size comes from the image alone. ApplySize may also raise _scale so the smaller side
        // reaches MinSidePx.
        ApplySize();
    }

    /// <summary>
    /// Applies the active group's visibility: the pin shows only when its
    /// group equals the active one. Hiding keeps the window — the image stays unless the
    /// user closes it; switching back re-shows it in the same place.
    /// </summary>
    public void SetGroupVisible(bool visible)
    {
        if (visible)
        {
            // Show on a hidden window reuses it, so the pin comes back at its last position, size
            // and opacity.
            if (!IsVisible) Show();
        }
        else if (IsVisible)
        {
            Hide();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // This is raised after the base handler, so listeners only ever see a window that has
        // already closed.
        PinClosed?.Invoke(this);
    }

    private void OnLeftDown(object sender, MouseButtonEventArgs e)
    {
        // A double click never starts a drag, even when closing on double-click is turned off.
        if (e.ClickCount == 2)
        {
            if (_st.FixarDblclick) Close();
            return;
        }
        // DragMove throws when the left button is no longer down by the time it runs. That press
        // is simply ignored.
        try { DragMove(); } catch (InvalidOperationException) { /* lost capture */ }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        ResetView();
        e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta matters. Each notch is one zoom step or one 5% opacity step,
        // whatever the wheel resolution.
        bool up = e.Delta > 0;
        if (IsCtrl())
            SetOpacity(_opacity + (up ? 0.05 : -0.05));
        else
            Zoom(up ? 1.1 : 0.9);
        e.Handled = true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        bool ctrl = IsCtrl();
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            // W and C act only with Ctrl. Returning before e.Handled leaves the key unhandled.
            case Key.W: if (!ctrl) return; Close(); break;
            case Key.C: if (!ctrl) return; CopyImage(); break;
            // 270° clockwise is a quarter turn counter-clockwise.
            case Key.D1: case Key.NumPad1: Reshape(new RotateTransform(270)); break;   // 1 — ccw
            case Key.D2: case Key.NumPad2: Reshape(new RotateTransform(90)); break;    // 2 — cw
            case Key.D3: case Key.NumPad3: Reshape(new ScaleTransform(-1, 1)); break;  // 3 — mirror h
            case Key.D4: case Key.NumPad4: Reshape(new ScaleTransform(1, -1)); break;  // 4 — mirror v
            case Key.Add: case Key.OemPlus: if (ctrl) SetOpacity(_opacity + 0.05); else Zoom(1.1); break;
            case Key.Subtract: case Key.OemMinus: if (ctrl) SetOpacity(_opacity - 0.05); else Zoom(1 / 1.1); break;
            default: return;
        }
        e.Handled = true;
    }

    private void ResetView()
    {
        _scale = 1.0;
        SetOpacity(1.0);
        ApplySize();
    }

    private void Zoom(double factor)
    {
        // The result is clamped to 0.1–8×. ApplySize can still raise it so the smaller image side
        // stays at least 20 px.
        _scale = System.Math.Clamp(_scale * factor, MinScale, MaxScale);
        ApplySize();
    }

    private void SetOpacity(double value)
    {
        // The 0.1 floor keeps some of the image visible at the lowest setting.
        _opacity = System.Math.Clamp(value, MinOpacity, 1.0);
        _view.Opacity = _opacity;
    }

    private void Reshape(Transform transform)
    {
        // Each transform wraps the current image, so turns and mirrors accumulate: two 90° turns
        // give 180°. A quarter turn swaps width and height, which is why ApplySize runs
        // afterwards.
        var shaped = new TransformedBitmap(_image, transform);
        shaped.Freeze();
        _image = shaped;
        _view.Source = _image;
        ApplySize();
    }

    /// <summary>
    /// Sizes the window to the image at its actual resolution scaled by _scale, so zoom
    /// enlarges real pixels, plus the margin reserved for the shadow.
    /// </summary>
    private void ApplySize()
    {
        // Max(1, …) keeps the division below finite for an image with a zero side.
        int smallerSide = System.Math.Max(1, System.Math.Min(_image.PixelWidth, _image.PixelHeight));
        // Example: a 10 px tall strip needs a scale of at least 2 for that side to render 20 px,
        // so zooming out stops there.
        _scale = System.Math.Max(_scale, MinSidePx / smallerSide);
        // Dividing pixels by the DPI factor gives DIPs. At 1.5, a 300 px image at scale 1 is 200
        // DIP wide, which is 300 physical pixels.
        double w = _image.PixelWidth * _scale / _dpi;
        double h = _image.PixelHeight * _scale / _dpi;
        // From 100% up, nearest-neighbour keeps pixels crisp; below it, smooth downscaling.
        RenderOptions.SetBitmapScalingMode(_view, _scale >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        _view.Width = w;
        _view.Height = h;
        // The shadow margin is added on both sides, so the window is 16 DIP wider and taller than
        // the image.
        Width = w + ShadowMargin * 2;
        Height = h + ShadowMargin * 2;
    }

    private void CopyImage()
    {
        if (ImageUtil.CopyToClipboard(_image, out string err)) Log(2, "Imagem copiada.");
        else Log(1, "Erro ao copiar: " + err);
    }

    private void SaveImage()
    {
        try
        {
            string? path = ImageUtil.SaveDialog(_image, _st);
            if (path != null) Log(2, "Salvo em " + path);
        }
        catch (Exception e) { Log(1, "Erro ao salvar: " + e.Message); }
    }

    private void Log(int level, string msg)
        => SettingsStore.Log(level, System.Convert.ToInt32(_st.LogNivel), msg);

    private static bool IsCtrl() => (Keyboard.Modifiers & ModifierKeys.Control) != 0;

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("Copiar", "Ctrl+C", CopyImage));
        menu.Items.Add(Item("Salvar como…", null, SaveImage));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Girar à esquerda", "1", () => Reshape(new RotateTransform(270))));
        menu.Items.Add(Item("Girar à direita", "2", () => Reshape(new RotateTransform(90))));
        menu.Items.Add(Item("Espelhar horizontalmente", "3", () => Reshape(new ScaleTransform(-1, 1))));
        menu.Items.Add(Item("Espelhar verticalmente", "4", () => Reshape(new ScaleTransform(1, -1))));
        menu.Items.Add(new Separator());
        var opacity = new MenuItem { Header = "Opacidade" };
        foreach (int percent in new[] { 100, 80, 60, 40, 20 })
            opacity.Items.Add(Item(percent + "%", null, () => SetOpacity(percent / 100.0)));
        menu.Items.Add(opacity);
        menu.Items.Add(Item("Redefinir tamanho e opacidade", null, ResetView));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Fechar", "Esc", Close));
        return menu;
    }

    private static MenuItem Item(string header, string? gesture, Action action)
    {
        var item = new MenuItem { Header = header };
        if (gesture != null) item.InputGestureText = gesture;
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Freezes the source in place when it can be frozen and is not yet, then returns it.
    /// </summary>
    private static BitmapSource Frozen(BitmapSource src)
    {
        // Some sources cannot be frozen. Those are returned unchanged rather than throwing.
        if (src.CanFreeze && !src.IsFrozen) src.Freeze();
        return src;
    }

    private static double DpiScale()
    {
        try
        {
            // The DPI is read once from the screen device context; 96 means 100%. Any failure
            // falls back to 1, treating pixels as DIPs.
            using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX / 96.0;
        }
        catch (Exception) { return 1.0; }
    }
}
