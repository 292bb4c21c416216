/*
 * Shows a frozen screen capture, or after UseEditorWindow a framed editor over a whole image, and
 * lets the user select a rectangle in image pixels, annotate it and end with copy, save, pin or
 * cancel, reported through Finished. Mouse and key handlers change shared state: the selection
 * _sel, the active tool, the committed _shapes with their _redo stack, and the in-progress
 * _current. Most handlers then call UpdateOverlay and UpdateLupa, which rebuild the dimming,
 * handles, floating bars, popups and magnifier from that state. Coordinates are image pixels, one
 * per physical pixel: ToPx multiplies DIP by _scale, and the overlay divides back to place
 * controls. Finish renders the shapes onto the base image, crops to the selection, appends it to
 * the caller's history list and raises Finished. Per-tool options live in a key=value file that is
 * read at construction and written when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenPrintManager.Annotation;
using OpenPrintManager.Capture;
using OpenPrintManager.Core;

namespace OpenPrintManager.SnipUi;

/// <summary>Janela de recorte e edição: congela a tela, permite selecionar uma área e
/// anotar em cima dela. Copiar / Salvar / Pin / Cancelar informam a ação a quem abriu a janela.</summary>
public sealed partial class SnipWindow : Window
{
    /// <summary>
    /// Accent brush for the handle strokes and for whichever swatch, colour box or fill box is
    /// currently selected.
    /// </summary>
    private static readonly SolidColorBrush Accent = Frozen(Color.FromRgb(0x1E, 0x7F, 0xFF));

    // Tamanhos de traço.
    private static readonly double[] SizePresets =
        { 1, 2, 3, 4, 6, 8, 10, 12, 16, 20, 24 };

    /// <summary>
    /// Ten base colours; the constructor appends a lightened copy of each, which gives 20 swatches
    /// in this order.
    /// </summary>
    private static readonly Color[] ExtPalette =
    {
        Color.FromRgb(0x14, 0x14, 0x14), Color.FromRgb(0x80, 0x80, 0x80),
        Color.FromRgb(0x80, 0x14, 0x28), Color.FromRgb(0xE6, 0x28, 0x28),
        Color.FromRgb(0xF5, 0xA0, 0x14), Color.FromRgb(0xFA, 0xDC, 0x1E),
        Color.FromRgb(0x28, 0xAA, 0x46), Color.FromRgb(0x1E, 0xBE, 0xDC),
        Color.FromRgb(0x28, 0x78, 0xE6), Color.FromRgb(0x96, 0x3C, 0xC8),
    };

    /// <summary>
    /// Order of the line models in the dropdown and for Tab cycling through NextLine.
    /// LineStyle.Origin is not listed, so it is never offered here.
    /// </summary>
    private static readonly LineStyle[] LineModels =
    {
        LineStyle.Plain, LineStyle.Head, LineStyle.Big, LineStyle.Outline,
        LineStyle.Double, LineStyle.Taper, LineStyle.Wedge, LineStyle.Numbered
    };

    // Espessuras de borda: 0 = sem borda.
    private static readonly double[] BorderPresets =
        { 0, 1, 2, 3, 4, 6, 8, 10, 12, 16, 20 };

    /// <summary>
    /// Fill alpha levels cycled through _alphaIdx and shown as rounded percentages: 255 shows 100%,
    /// 191 shows 74.9 rounded to 75%, 128 shows 50% and 64 shows 25%.
    /// </summary>
    private static readonly int[] AlphaSteps = { 255, 191, 128, 64 };

    /// <summary>
    /// Fixed text sizes in image pixels offered in SizeCombo. SyncSizeCombo highlights the closest
    /// entry, while _textSize itself may hold any value from 8 to 200.
    /// </summary>
    private static readonly double[] TextSizes =
        { 10, 12, 14, 16, 18, 21, 24, 28, 32, 36, 48, 64, 72, 96 };

    /// <summary>
    /// Text-marker colours, each with the tooltip label shown on its swatch; the first one is the
    /// default for _tmColor.
    /// </summary>
    private static readonly (string Nome, Color Cor)[] TmColors =
    {
        ("Amarelo", Color.FromRgb(0xFF, 0xEB, 0x00)),
        ("Verde-limão", Color.FromRgb(0xAA, 0xFF, 0x00)),
        ("Rosa", Color.FromRgb(0xFF, 0x78, 0xC8)),
        ("Azul claro", Color.FromRgb(0x5A, 0xD2, 0xFF)),
    };

    /// <summary>
    /// Hit radius in DIP around each of the eight selection handles, used by HitHandle.
    /// </summary>
    private const double HandleRadius = 9;
    /// <summary>
    /// Tolerance in image pixels handed to ShapeRenderer.Hit when the eraser looks for a shape
    /// under the pointer.
    /// </summary>
    private const double ShapeTol = 6;
    /// <summary>
    /// Side of the magnifier's image box in DIP; each sampled pixel becomes a cell of LupaBox
    /// divided by the sample size.
    /// </summary>
    private const double LupaBox = 120;
    /// <summary>
    /// Gap in DIP between the pointer and the magnifier. UpdateLupa moves the magnifier to the
    /// other side of the pointer when it would leave the window.
    /// </summary>
    private const double LupaOffset = 22;

    /// <summary>
    /// Tool memory as flat strings: per-tool keys such as "Rect.cor" plus global keys. It is read
    /// from and written back to an ini file beside the settings.
    /// </summary>
    private readonly Dictionary<string, string> _mem = new();
    /// <summary>
    /// Capture being edited: its image, its origin on the desktop and the window rectangles used
    /// for hover picking.
    /// </summary>
    private readonly Captured _cap;
    private readonly Settings _st;
    /// <summary>
    /// History list shared with the caller. Remember appends to it and trims it; ReuseArea and
    /// Replay read from it.
    /// </summary>
    private readonly List<HistEntry> _hist;
    /// <summary>
    /// Full captured image; every crop, magnifier sample and final render starts from it.
    /// </summary>
    private readonly BitmapSource _base;            // congelado
    /// <summary>
    /// PixelAt copies single pixels from this view, so the byte order is always B, G, R, A whatever
    /// format the capture came in.
    /// </summary>
    private readonly FormatConvertedBitmap _pix;    // Bgra32 para ler cores
    /// <summary>
    /// Image size in pixels. The selection, shape points and handles all start from this pixel
    /// space.
    /// </summary>
    private readonly int _iw, _ih;
    /// <summary>
    /// Committed annotations in drawing order. The last one is drawn on top, is removed first by
    /// Undo and is tested first by EraseAt.
    /// </summary>
    private readonly List<Shape> _shapes = new();
    /// <summary>
    /// Redo stack; it is cleared whenever a new shape is committed or shapes are loaded from
    /// history.
    /// </summary>
    private readonly List<Shape> _redo = new();
    /// <summary>
    /// Eight handle dots, indexed clockwise from the top-left corner in the same order
    /// HandlePointsDip returns.
    /// </summary>
    private readonly System.Windows.Shapes.Ellipse[] _handles = new System.Windows.Shapes.Ellipse[8];
    /// <summary>
    /// Button and tool pairs. OnToolClick finds the clicked button here, and UpdateOverlay tags the
    /// active one with "on".
    /// </summary>
    private readonly List<(Button, ShapeKind)> _toolButtons = new();
    private readonly List<(Button, Color)> _swatches = new();

    /// <summary>
    /// Shape being drawn while the button is held. It lives only in the preview layer until
    /// OnMouseUp commits it.
    /// </summary>
    private Shape? _current;
    /// <summary>
    /// Selection in image pixels. While it is null, the hovered window in _hoverWin may be outlined
    /// instead.
    /// </summary>
    private Rect? _sel;
    /// <summary>
    /// Start point of a new selection drag. It is non-null only during that drag, which also hides
    /// the floating bars.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// True while an existing selection is being dragged with no tool active.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// Previous pointer position in image pixels, needed for the incremental offset that
    /// DragSelection applies.
    /// </summary>
    private Point _lastPt;
    /// <summary>
    /// Press position. Later moves are compared with it to decide whether the gesture has become a
    /// drag (more than 2 px on either axis).
    /// </summary>
    private Point _pressPx;
    /// <summary>
    /// Latest pointer position in image pixels, not clamped. It is null while the pointer is over
    /// the bars, which hides the magnifier.
    /// </summary>
    private Point? _hoverRaw;
    /// <summary>
    /// Window rectangle under the pointer while nothing is selected; it gets a thicker outline and
    /// is what a plain click selects.
    /// </summary>
    private Rect? _hoverWin;
    /// <summary>
    /// Set by a left press outside the bars. OnMouseUp ignores a left release that did not start
    /// with such a press.
    /// </summary>
    private bool _pressed;
    private bool _dragged;
    private bool _dashed;
    /// <summary>
    /// Line style the arrow button's icon was last built for, so the icon is rebuilt only when
    /// _lineStyle changes.
    /// </summary>
    private LineStyle? _iconFor;
    /// <summary>
    /// Button the colour picker is anchored to; PlacePopups aligns the picker's left edge with it.
    /// </summary>
    private Button? _pickAnchor;
    /// <summary>
    /// Whether the open picker edits the fill colour (true) or the stroke colour (false).
    /// </summary>
    private bool _pickFill;
    /// <summary>
    /// Picker state: hue in degrees from 0 to 360, saturation and value from 0 to 1.
    /// </summary>
    private double _pH, _pS, _pV;
    /// <summary>
    /// Picker drag target: 0 is none, 1 the saturation/value square, 2 the hue strip.
    /// </summary>
    private int _pickDrag;
    private FillMode _fillMode;
    /// <summary>
    /// Index into AlphaSteps for the fill transparency.
    /// </summary>
    private int _alphaIdx;
    /// <summary>
    /// True when palette swatches set the fill colour instead of the stroke colour.
    /// </summary>
    private bool _editFill;
    /// <summary>
    /// Numbered arrow waiting for its number. While it is set, the wheel and shortcut keys are
    /// ignored, and a click elsewhere confirms it.
    /// </summary>
    private Shape? _pendingNum;
    private bool _colorRgb;
    /// <summary>
    /// When set, finishing a dragged selection, or a click that picks a window, copies at once.
    /// </summary>
    private bool _autoCopy;
    /// <summary>
    /// True while the text box is open. Mouse presses on the canvas and shortcut keys are ignored
    /// meanwhile.
    /// </summary>
    private bool _editingText;
    /// <summary>
    /// Set once an action ends the window, after which handlers and the overlay stop reacting.
    /// Finish clears it again for Save and QuickSave.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Stroke colour of the active tool.
    /// </summary>
    private Color _color;
    /// <summary>
    /// Stroke width in image pixels for open shapes, kept between 1 and 24.
    /// </summary>
    private double _width;
    /// <summary>
    /// Origin in image pixels of the text being edited.
    /// </summary>
    private Point _textPx;
    /// <summary>
    /// Image-editor mode set by UseEditorWindow: the selection is the whole image and selection
    /// editing is disabled.
    /// </summary>
    private bool _editor;
    private bool _bold;
    private bool _italic;
    private bool _outline;
    /// <summary>
    /// Guard raised while the code itself changes FontCombo or SizeCombo, so their change handlers
    /// do not overwrite _fontName or _textSize.
    /// </summary>
    private bool _textInit;
    /// <summary>
    /// Which grip of the text box is being dragged.
    /// </summary>
    private EdDrag _edDrag;
    /// <summary>
    /// Pointer position in Ui when a grip drag starts. With _edPos0 and _edSize0, each move is
    /// computed from the start rather than step by step.
    /// </summary>
    private Point _edStart;
    private Point _edPos0;
    private double _edSize0;
    private bool _mosaicBlur;

    /// <summary>
    /// Physical pixels per DIP. It starts with the primary monitor's value and is replaced in
    /// OnSourceInitialized by the value for the window's own monitor.
    /// </summary>
    private double _scale = 1;
    private ShapeKind? _activeTool;
    /// <summary>
    /// Active tool; null means selection mode. The setter finishes any open text, then stores the
    /// old tool's options under its name before _activeTool changes, since StoreTool reads
    /// _activeTool. RestoreTool then loads the new tool's options.
    /// </summary>
    private ShapeKind? _tool
    {
        get => _activeTool;
        set
        {
            // Re-selecting the same tool does nothing, so its options are neither stored nor
            // reloaded.
            if (_activeTool == value) return;
            if (_editingText) CommitText();       // mudar de ferramenta confirma o texto
            StoreTool();                          // cada ferramenta guarda as suas proprias opcoes
            ClosePicker();
            _editFill = false;
            _activeTool = value;
            RestoreTool();
        }
    }
    /// <summary>
    /// Index from 0 to 7 of the handle being dragged, or -1 when none is.
    /// </summary>
    private int _handle = -1;
    /// <summary>
    /// Current line model; it is shared by all tools and saved under "linha_modelo".
    /// </summary>
    private LineStyle _lineStyle = LineStyle.Head;
    private readonly List<(Button, LineStyle)> _arrowItems = new();
    private Color _fillColor = Color.FromRgb(0xFA, 0xDC, 0x1E);
    private double _borderW = 3;
    /// <summary>
    /// Number offered in the numbered-arrow editor. ConfirmNumber falls back to it when the box
    /// holds no digits.
    /// </summary>
    private string _pendingSugerido = "1";
    /// <summary>
    /// Next number suggested for a numbered arrow, at most 99; Undo and Redo move it back and
    /// forth.
    /// </summary>
    private int _arrowN = 1;
    /// <summary>
    /// Position in _hist shown by Replay. It stays -1 until ReuseArea or Replay sets it, so the
    /// first replay starts from one end.
    /// </summary>
    private int _histIdx = -1;
    /// <summary>
    /// Next number for the marker tool; AddMarker uses it and then increments it.
    /// </summary>
    private int _markerN = 1;
    /// <summary>
    /// Message shown in AvisoBox near the bottom; an empty message hides the box.
    /// </summary>
    private string _aviso = string.Empty;
    private string _fontName = "Segoe UI";
    private double _textSize = 21;
    private Color _tmColor = TmColors[0].Cor;
    private readonly List<(Button, Color)> _tmSwatches = new();
    /// <summary>
    /// Mosaic level given to new mosaic shapes as Level.
    /// </summary>
    private int _mosaicLevel = 8;
    /// <summary>
    /// Stroke colour and width from the settings, captured in LoadMemory before any tool is
    /// restored. RestoreTool falls back to them for tools with nothing stored.
    /// </summary>
    private Color _defColor;
    private double _defWidth;

    /// <summary>
    /// Raised with the cropped, annotated image, or with null for Cancel. For Save and QuickSave
    /// the window stays open and may raise it again.
    /// </summary>
    public event Action<SnipAction, BitmapSource?>? Finished;

    /// <summary>
    /// The steps run in order. Image size and scale are set before the handles and buttons are
    /// built. The text option lists are filled before LoadMemory looks up a stored font. ApplyScale
    /// runs last to place the window and draw the overlay.
    /// </summary>
    public SnipWindow(Captured cap, Settings st, List<HistEntry> hist)
    {
        InitializeComponent();
        _cap = cap;
        _st = st;
        _hist = hist;
        _base = cap.Image;
        // Freezing when possible keeps the image fixed while BaseImage, the magnifier crops and
        // the renderer all read it.
        if (_base.CanFreeze) _base.Freeze();
        _iw = _base.PixelWidth;
        _ih = _base.PixelHeight;
        _autoCopy = cap.Copy;
        _colorRgb = st.CorRgb;
        _width = st.Espessura;
        // The saved colour index wraps around the palette: with N colours, an index of N + 3 picks
        // index 3.
        _color = Palette.Cores[st.CorTraco % Palette.Cores.Length];
        // Bgra32 view read by PixelAt for the magnifier and for copying a colour.
        _pix = new FormatConvertedBitmap(_base, PixelFormats.Bgra32, null, 0);
        // First guess for the scale, taken while the window is not yet on any monitor.
        _scale = PrimaryScale();

        BaseImage.Source = _base;
        // The image element is sized in image pixels. StageScale later shrinks it by 1/_scale, so
        // each image pixel covers one physical pixel.
        BaseImage.Width = _iw;
        BaseImage.Height = _ih;

        // Handles sit in the Ui layer in DIP and ignore hit testing, so HitHandle detects them by
        // distance instead.
        for (var i = 0; i < _handles.Length; i++)
        {
            var h = new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7,
                Fill = Brushes.White, Stroke = Accent, StrokeThickness = 1.2,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            };
            _handles[i] = h;
            Ui.Children.Add(h);
        }

        // Tool buttons are paired with their tools. The text-marker colours, text options and help
        // rows are built partway through, before the text, marker and eraser buttons are added.
        _toolButtons.Add((BtnRect, ShapeKind.Rect));
        _toolButtons.Add((BtnEllipse, ShapeKind.Ellipse));
        _toolButtons.Add((BtnLine, ShapeKind.Line));
        _toolButtons.Add((BtnPen, ShapeKind.Pen));
        _toolButtons.Add((BtnHighlight, ShapeKind.Highlight));
        _toolButtons.Add((BtnMosaic, ShapeKind.Mosaic));
        _toolButtons.Add((BtnTextMarker, ShapeKind.TextMarker));
        BuildTextMarkerColors();
        BuildTextOptions();
        BuildHelpPanel();
        _toolButtons.Add((BtnText, ShapeKind.Text));
        _toolButtons.Add((BtnMarker, ShapeKind.Marker));
        _toolButtons.Add((BtnEraser, ShapeKind.Eraser));

        // Paleta: cores principais seguidas das versões claras correspondentes.
        var sw = (Style)FindResource("Swatch");
        // Each lightened copy uses t = 0.55, so every channel moves 55% of the way to 255.
        var cores = new List<Color>(ExtPalette);
        foreach (var c in ExtPalette) cores.Add(Lighten(c, 0.55));
        foreach (var c in cores)
        {
            var b = new Button { Style = sw, Background = Frozen(c) };
            // Each swatch keeps its own colour. While the fill box is being edited, it sets the
            // fill colour and switches fill to Custom; otherwise it sets the stroke colour.
            b.Click += (_, _) =>
            {
                if (_editFill) { _fillColor = c; _fillMode = FillMode.Custom; }
                else _color = c;
                UpdateOverlay();
            };
            _swatches.Add((b, c));
            ColorGrid.Children.Add(b);
        }

        var iconBtn = (Style)FindResource("IconBtn");
        // One icon button per line model; picking a model also closes the dropdown.
        foreach (var ls in LineModels)
        {
            var b = new Button { Style = iconBtn, Width = 46, Height = 28, ToolTip = NomeModelo(ls), Content = MakeIcon(ls) };
            b.Click += (_, _) =>
            {
                _lineStyle = ls;
                ArrowList.Visibility = Visibility.Collapsed;
                UpdateOverlay();
            };
            _arrowItems.Add((b, ls));
            ArrowItems.Children.Add(b);
        }

        // The window is activated when it loads so it takes keyboard focus for the shortcuts.
        Loaded += (_, _) => Activate();
        // LoadMemory runs after FontCombo is filled, so a stored font is accepted only if the list
        // contains it.
        LoadMemory();
        ApplyScale();
    }

    /// <summary>
    /// Win32 calls used to move the cursor by whole physical pixels and to read the primary
    /// screen's DPI.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr hdc, int index);

    // ------------------------------------------------------------------- memória das ferramentas

    private static string MemoryPath() =>
        Path.Combine(Path.GetDirectoryName(SettingsStore.ConfigPath()) ?? SettingsStore.ConfigDir(), "ferramentas.ini");

    /// <summary>Guarda as opções da ferramenta ativa sob o nome dela.</summary>
    private void StoreTool()
    {
        // The eraser has no options, so nothing is stored for it or when no tool is active. Keys
        // are the tool's enum name plus a dot, such as "Rect.cor". Numbers use invariant culture
        // so they read back the same under any locale.
        if (_activeTool is not { } tool || tool == ShapeKind.Eraser) return;
        var p = tool + ".";
        // Colours are stored as decimal "R,G,B", which MemColor parses back.
        _mem[p + "cor"] = Rgb(_color);
        _mem[p + "espessura"] = Inv(_width);
        _mem[p + "borda"] = Inv(_borderW);
        _mem[p + "tracejado"] = _dashed.ToString();
        _mem[p + "fundo"] = _fillMode.ToString();
        _mem[p + "fundo_cor"] = Rgb(_fillColor);
        _mem[p + "fundo_opacidade"] = _alphaIdx.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Recupera as opções guardadas da ferramenta que acabou de ficar ativa.</summary>
    private void RestoreTool()
    {
        // Each value is read back with the same key, falls back to a default and is clamped into
        // its range: width 1 to 24, border 0 to 20, alpha index 0 to 3. A stored width of 30 comes
        // back as 24.
        if (_activeTool is not { } tool || tool == ShapeKind.Eraser) return;
        var p = tool + ".";
        _color = MemColor(p + "cor", _defColor);
        _width = Math.Clamp(MemNum(p + "espessura", _defWidth), 1, 24);
        _borderW = Math.Clamp(MemNum(p + "borda", 3), 0, 20);
        _dashed = MemBool(p + "tracejado");
        _fillMode = MemEnum(p + "fundo", FillMode.None);
        _fillColor = MemColor(p + "fundo_cor", Color.FromRgb(0xFA, 0xDC, 0x1E));
        // The double is clamped before the cast, so a damaged value cannot index outside
        // AlphaSteps.
        _alphaIdx = (int)Math.Clamp(MemNum(p + "fundo_opacidade", 0), 0, AlphaSteps.Length - 1);
    }

    private void LoadMemory()
    {
        // The settings' colour and width become the per-tool defaults before anything read from
        // the file can change them.
        _defColor = _color;
        _defWidth = _width;
        try
        {
            // Each line is split at its first '=': "Rect.cor=1,2,3" gives key "Rect.cor" and value
            // "1,2,3". Lines with no '=', or starting with one, are skipped. A missing or
            // unreadable file leaves the memory empty.
            foreach (var line in File.ReadAllLines(MemoryPath()))
            {
                var i = line.IndexOf('=');
                if (i > 0) _mem[line.Substring(0, i)] = line.Substring(i + 1);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Padrão das configurações mudou: as cores/espessuras guardadas por ferramenta deixam de valer.
        ResetIfChanged("padrao_cor", Rgb(_defColor), ".cor");
        // The current defaults are recorded on every run, so stored per-tool colours and widths
        // are cleared only when the settings change between two runs.
        ResetIfChanged("padrao_espessura", Inv(_defWidth), ".espessura");
        _lineStyle = MemEnum("linha_modelo", _lineStyle);
        _tmColor = MemColor("marcatexto_cor", _tmColor);
        _mosaicBlur = MemBool("mosaico_desfoque");
        // The slider gets the stored level, with the current _mosaicLevel as the fallback.
        MosaicSlider.Value = MemNum("mosaico_nivel", _mosaicLevel);
        // _textInit mutes the combo change handlers while the stored font and size are applied.
        _textInit = true;
        if (_mem.TryGetValue("texto_fonte", out var fonte) && FontCombo.Items.Contains(fonte))
            FontCombo.SelectedItem = _fontName = fonte;
        // A stored text size is clamped to 8–200, the same range the size grip uses.
        _textSize = Math.Clamp(MemNum("texto_tamanho", _textSize), 8, 200);
        SyncSizeCombo();
        _textInit = false;
        _bold = MemBool("texto_negrito");
        _italic = MemBool("texto_italico");
        _outline = MemBool("texto_contorno");
        // Options are written once, when the window closes, whichever action closed it.
        Closed += (_, _) => SaveMemory();
    }

    private void SaveMemory()
    {
        // The active tool's options are stored first so they are not lost, then the global options
        // are added.
        StoreTool();
        _mem["linha_modelo"] = _lineStyle.ToString();
        _mem["marcatexto_cor"] = Rgb(_tmColor);
        _mem["mosaico_desfoque"] = _mosaicBlur.ToString();
        _mem["mosaico_nivel"] = _mosaicLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _mem["texto_fonte"] = _fontName;
        _mem["texto_tamanho"] = Inv(_textSize);
        _mem["texto_negrito"] = _bold.ToString();
        _mem["texto_italico"] = _italic.ToString();
        _mem["texto_contorno"] = _outline.ToString();
        try
        {
            var path = MemoryPath();
            // The directory is created in case the config folder does not exist yet. Sorting keys
            // by ordinal order keeps the file stable between saves. Write failures lose only the
            // remembered options.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, _mem.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                         .Select(kv => kv.Key + "=" + kv.Value));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void ResetIfChanged(string chave, string atual, string sufixo)
    {
        // Only a stored value that exists and differs starts the purge; on a first run the key is
        // just recorded. The suffix ".cor" removes keys such as "Pen.cor" but not
        // "Rect.fundo_cor", which ends in "_cor". ToList copies the keys because the dictionary
        // cannot change while it is enumerated.
        if (_mem.TryGetValue(chave, out var antes) && antes != atual)
            foreach (var k in _mem.Keys.Where(k => k.EndsWith(sufixo, StringComparison.Ordinal)).ToList())
                _mem.Remove(k);
        _mem[chave] = atual;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', so 2.5 is never written as 2,5.
    /// </summary>
    private static string Inv(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Rgb(Color c) => $"{c.R},{c.G},{c.B}";

    /// <summary>
    /// Returns the default when the key is missing, cannot be parsed, or is NaN or infinite.
    /// </summary>
    private double MemNum(string k, double def) =>
        _mem.TryGetValue(k, out var s)
        && double.TryParse(s, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out var v)
        && double.IsFinite(v) ? v : def;

    /// <summary>
    /// A missing or unparsable boolean reads as false.
    /// </summary>
    private bool MemBool(string k) => _mem.TryGetValue(k, out var s) && bool.TryParse(s, out var b) && b;

    /// <summary>
    /// Enum.IsDefined rejects numeric strings that parse but name no member, such as "42".
    /// </summary>
    private T MemEnum<T>(string k, T def) where T : struct, Enum =>
        _mem.TryGetValue(k, out var s) && Enum.TryParse<T>(s, out var v) && Enum.IsDefined(v) ? v : def;

    /// <summary>
    /// Expects exactly three comma-separated bytes: "300,0,0" or "1,2" return the default.
    /// </summary>
    private Color MemColor(string k, Color def)
    {
        if (!_mem.TryGetValue(k, out var s)) return def;
        var parts = s.Split(',');
        if (parts.Length != 3 || !byte.TryParse(parts[0], out var r)
            || !byte.TryParse(parts[1], out var g) || !byte.TryParse(parts[2], out var b))
            return def;
        return Color.FromRgb(r, g, b);
    }

    // ------------------------------------------------------------------- modelos de linha

    private static string NomeModelo(LineStyle s) => s switch
    {
        LineStyle.Plain => "Linha",
        LineStyle.Head => "Seta fina",
        LineStyle.Big => "Seta cheia",
        LineStyle.Outline => "Seta vazada",
        LineStyle.Double => "Seta dupla",
        LineStyle.Numbered => "Seta com bola numerada",
        LineStyle.Taper => "Seta cônica",
        LineStyle.Wedge => "Cunha (fina para grossa)",
        _ => "Seta com bola na origem",
    };

    /// <summary>
    /// Maps a line model to the renderer's arrow style; Plain and Head both map to Head.
    /// </summary>
    private static ArrowStyle ArrowOf(LineStyle s) => s switch
    {
        LineStyle.Big => ArrowStyle.Big,
        LineStyle.Outline => ArrowStyle.Outline,
        LineStyle.Double => ArrowStyle.Double,
        LineStyle.Numbered => ArrowStyle.Numbered,
        LineStyle.Origin => ArrowStyle.Origin,
        LineStyle.Taper => ArrowStyle.Taper,
        LineStyle.Wedge => ArrowStyle.Wedge,
        _ => ArrowStyle.Head,
    };

    /// <summary>
    /// Advances to the next model in LineModels order and wraps from the last back to Plain. From
    /// Origin, IndexOf returns -1, so the next model is Plain as well.
    /// </summary>
    private static LineStyle NextLine(LineStyle s) =>
        LineModels[(Array.IndexOf(LineModels, s) + 1) % LineModels.Length];

    /// <summary>Geometria do ícone de cada modelo: corpo (traço) e ponta (preenchida).</summary>
    private static (string Body, string? Head) IconData(LineStyle s) => s switch
    {
        LineStyle.Plain => ("M2.5,13.5 L21.5,2.5", null),
        LineStyle.Head => ("M2.5,13.5 L17.2,5.0", "M21.5,2.5 L18.4,7.1 L16.0,2.9 Z"),
        LineStyle.Big => ("M2.5,13.5 L13.7,7.0", "M21.5,2.5 L15.8,10.6 L11.6,3.4 Z"),
        LineStyle.Outline => ("M2.5,13.5 L15.4,6.0 M21.5,2.5 L17.0,8.8 L13.8,3.2 Z", null),
        LineStyle.Double => ("M6.8,11 L17.2,5.0", "M21.5,2.5 L18.4,7.1 L16.0,2.9 Z M2.5,13.5 L8.0,13.1 L5.6,8.9 Z"),
        LineStyle.Numbered => ("M10.2,10.5 A4.2,4.2 0 1,0 1.8,10.5 A4.2,4.2 0 1,0 10.2,10.5 Z M5.6,8.9 L6.5,8.4 V12.3 M9.5,8 L17.5,4.4", "M22,2 L17.1,2.4 L18.9,6.4 Z"),
        LineStyle.Taper => ("M2,14 L2.1,13.9", "M2,14 L14.1,4.9 L13.25,3.55 L22,2 L16.55,9.05 L15.7,7.7 Z"),
        LineStyle.Wedge => ("M2,14 L2.1,13.9", "M2,14 L19.9,1.1 L22.1,4.9 Z"),
        _ => ("M1.3,12.5 A2.2,2.2 0 1,0 5.7,12.5 A2.2,2.2 0 1,0 1.3,12.5 M5.4,11.4 L17.2,5.0", "M21.5,2.5 L18.4,7.1 L16.0,2.9 Z"),
    };

    /// <summary>Move o cursor do sistema em pixels físicos.</summary>
    private static void NudgeCursor(int dx, int dy)
    {
        // The cursor moves in physical pixels through Win32, so W/A/S/D step one screen pixel at
        // any DPI. Nothing happens if the position cannot be read.
        if (GetCursorPos(out var pt)) SetCursorPos(pt.X + dx, pt.Y + dy);
    }

    /// <summary>
    /// Ctrl+A selects the monitor under the pointer (or under the image centre when the pointer is
    /// unknown). If that monitor is already selected, it selects the whole image instead, so
    /// pressing twice toggles.
    /// </summary>
    private void SelectScreen()
    {
        var full = new Rect(0, 0, _iw, _ih);
        var p = _hoverRaw ?? new Point(_iw / 2.0, _ih / 2.0);
        Rect? screen = null;
        foreach (var s in System.Windows.Forms.Screen.AllScreens)
        {
            // Screen bounds are in desktop coordinates. Subtracting the capture origin moves them
            // into image pixels before they are clipped to the image.
            var r = new Rect(s.Bounds.X - _cap.OriginX, s.Bounds.Y - _cap.OriginY, s.Bounds.Width, s.Bounds.Height);
            r.Intersect(full);
            if (!r.IsEmpty && r.Contains(p)) { screen = r; break; }
        }
        // A rectangle within 1 px of the current selection on every edge counts as the same
        // selection.
        var repetiu = _sel is Rect sel && screen is Rect scr
            && Math.Abs(sel.Left - scr.Left) < 1 && Math.Abs(sel.Top - scr.Top) < 1
            && Math.Abs(sel.Width - scr.Width) < 1 && Math.Abs(sel.Height - scr.Height) < 1;
        if (screen is Rect s2 && !repetiu)
        {
            _sel = s2;
            SetAviso("Tela ativa selecionada (Ctrl+A de novo seleciona tudo).");
        }
        else
        {
            _sel = full;
            SetAviso("Tela cheia selecionada.");
        }
        // The hover highlight is dropped so the overlay shows the new selection.
        _hoverWin = null;
    }


    /// <summary>
    /// Each row lists keys and a description; a "/" entry is drawn as plain separator text between
    /// the key boxes.
    /// </summary>
    private void BuildHelpPanel()
    {
        AddHelpRow(new[] { "W", "A", "S", "D" }, "Mover cursor em 1 pixel");
        AddHelpRow(new[] { "Ctrl", "A" }, "Selecionar tela ativa / tela cheia");
        AddHelpRow(new[] { "R", "/", "Shift", "R" }, "Reusar a última área de recorte (com anotações)");
        AddHelpRow(new[] { ",", "." }, "Reproduzir histórico de recortes");
        AddHelpRow(new[] { "Enter", "/", "Ctrl", "C" }, "Copiar a área");
        AddHelpRow(new[] { "Ctrl", "S", "/", "Shift" }, "Salvar / salvamento rápido");
        AddHelpRow(new[] { "Ctrl", "T" }, "Fixar na tela");
        AddHelpRow(new[] { "C", "/", "Shift" }, "Copiar cor / alternar Hex e RGB");
        AddHelpRow(new[] { "←", "↑", "→", "↓" }, "Mover a área (Ctrl amplia, Shift reduz)");
        AddHelpRow(new[] { "1", "/", "2" }, "Espessura do traço");
        AddHelpRow(new[] { "Tab" }, "Alternar o modelo de linha/seta");
        AddHelpRow(new[] { "Ctrl", "Z", "/", "Y" }, "Desfazer / refazer");
        AddHelpRow(new[] { "F1" }, "Mostrar / ocultar esta ajuda");
        AddHelpRow(new[] { "Esc" }, "Cancelar");
    }

    /// <summary>Uma linha da ajuda: as teclas em caixinhas à esquerda, a descrição à direita.</summary>
    private void AddHelpRow(string[] teclas, string desc)
    {
        // A fixed 190-DIP key column with right-aligned boxes lines up the descriptions across
        // rows.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var keys = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 18, 0),
        };
        foreach (var t in teclas)
        {
            if (t == "/")
                keys.Children.Add(new TextBlock
                {
                    Text = "/", Foreground = Brushes.White, FontSize = 15,
                    Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            else
                keys.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(7, 1, 7, 1),
                    MinWidth = 26,
                    Margin = new Thickness(2, 0, 2, 0),
                    Child = new TextBlock { Text = t, Foreground = Brushes.White, FontSize = 14, TextAlignment = TextAlignment.Center },
                });
        }
        Grid.SetColumn(keys, 0);
        row.Children.Add(keys);
        var text = new TextBlock
        {
            Text = desc, Foreground = Brushes.White, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        HelpRows.Children.Add(row);
    }


    /// <summary>Escala do monitor primário (pixel físico por pixel lógico), usada antes de a
    /// janela existir; depois vale a do monitor onde ela de fato ficou.</summary>
    private static double PrimaryScale()
    {
        // 88 is GDI's LOGPIXELSX index, and dividing by 96 gives the scale: 144 dpi gives 1.5. The
        // screen DC is always released. The scale is 1.0 when no DC is available or the value is
        // not positive.
        const int LOGPIXELSX = 88;
        var hdc = GetDC(IntPtr.Zero);
        if (hdc == IntPtr.Zero) return 1.0;
        try
        {
            var dpi = GetDeviceCaps(hdc, LOGPIXELSX);
            return dpi > 0 ? dpi / 96.0 : 1.0;
        }
        finally { ReleaseDC(IntPtr.Zero, hdc); }
    }

    /// <summary>
    /// Once the window has a presentation source, its device transform gives the real scale of its
    /// monitor, and the layout is redone with that scale.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var src = PresentationSource.FromVisual(this);
        if (src?.CompositionTarget?.TransformToDevice is { M11: > 0 } dtd)
            _scale = dtd.M11;
        ApplyScale();
    }

    /// <summary>Tamanho da área em pixel lógico (DIP).</summary>
    private double ViewW => _iw / _scale;
    /// <summary>
    /// Example: 2160 pixels high at scale 1.5 is 1440 DIP.
    /// </summary>
    private double ViewH => _ih / _scale;

    /// <summary>Coloca janela e canvas na mesma área, qualquer que seja a escala DPI
    /// real da máquina: a tela congelada ocupa exatamente cada pixel físico.
    ///
    /// No modo editor de imagem só a grade é dimensionada; a janela se ajusta ao conteúdo.</summary>
    private void ApplyScale()
    {
        // The stage is laid out in image pixels and shrunk by 1/_scale, so one image pixel covers
        // one physical pixel.
        StageScale.ScaleX = 1.0 / _scale;
        StageScale.ScaleY = 1.0 / _scale;
        if (_editor)
        {
            RootGrid.Width = ViewW;
            RootGrid.Height = ViewH;
        }
        else
        {
            // The capture origin is in physical pixels, so it is converted to DIP as well: an
            // origin of -1920 at scale 1.5 puts the window at -1280.
            Left = _cap.OriginX / _scale;
            Top = _cap.OriginY / _scale;
            Width = ViewW;
            Height = ViewH;
        }
        UpdateOverlay();        // a barra de dimensões mede em pixel real
        UpdateLupa();
    }

    /// <summary>Transforma a janela num editor de imagem: a imagem inteira
    /// (<paramref name="image"/>, em pixel físico) vira a área de desenho, a janela ganha
    /// moldura, se ajusta a ela e é centralizada na área de trabalho.</summary>
    public void UseEditorWindow(Rect image)
    {
        // The selection becomes the given rectangle, so SelPx, the floating bars and BuildOutput
        // all work on the whole image.
        _editor = true;
        _sel = image;
        _hoverWin = null;
        Title = "Editar imagem";
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanMinimize;
        ShowInTaskbar = true;
        Topmost = false;
        Cursor = Cursors.Arrow;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Sizing to content lets the framed window follow RootGrid, which ApplyScale sets to the
        // image size in DIP.
        SizeToContent = SizeToContent.WidthAndHeight;
        // Só depois de a janela ser medida dá para centralizá-la.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // The window is centred in the work area. When it is larger than the work area, it
            // stays at the work area's top-left corner instead of going negative.
            Left = wa.Left + Math.Max(0, (wa.Width - ActualWidth) / 2);
            Top = wa.Top + Math.Max(0, (wa.Height - ActualHeight) / 2);
            UpdateOverlay();
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Finish sets _finished before calling Close, so the second OnClosing that Finish triggers
        // is not cancelled again.
        if (_editor && !_finished)
        {
            e.Cancel = true;        // fechar pela moldura passa pelo Finish, que informa o cancelamento
            Dispatcher.BeginInvoke(new Action(() => Finish(SnipAction.Cancel)));
        }
        base.OnClosing(e);
    }

    // ------------------------------------------------------------------- helpers

    private static SolidColorBrush Frozen(Color c)
    {
        // Frozen brushes are immutable, so they can be shared by the many controls the overlay
        // restyles on each update.
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Moves each channel a fraction t of the way to 255: a channel of 100 with t = 0.55 gives 100
    /// + 155 × 0.55 = 185.25, cast to 185.
    /// </summary>
    private static Color Lighten(Color c, double t) =>
        Color.FromRgb((byte)(c.R + (255 - c.R) * t), (byte)(c.G + (255 - c.G) * t),
            (byte)(c.B + (255 - c.B) * t));

    /// <summary>Ícone do modelo de linha/seta, colorido pelo Foreground do botão que o contém.</summary>
    private static Canvas MakeIcon(LineStyle st)
    {
        // The body is stroked, and the optional head is both stroked and filled; all of it is
        // bound to the button's Foreground, so the icon follows the button's colour.
        var (body, head) = IconData(st);
        var c = new Canvas { Width = 24, Height = 16 };
        var p = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(body),
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        p.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, FgBinding());
        c.Children.Add(p);
        if (head is not null)
        {
            var h = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(head), StrokeThickness = 1.0, StrokeLineJoin = PenLineJoin.Round,
            };
            h.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, FgBinding());
            h.SetBinding(System.Windows.Shapes.Shape.FillProperty, FgBinding());
            c.Children.Add(h);
        }
        return c;
    }

    /// <summary>
    /// Binds to the Foreground of the nearest Button ancestor.
    /// </summary>
    private static System.Windows.Data.Binding FgBinding() =>
        new("Foreground")
        {   // a cor vem do Button em que o ícone está
            RelativeSource = new System.Windows.Data.RelativeSource(
                System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1),
        };

    /// <summary>
    /// Walks up the visual tree from the event source to find out whether it lies inside the
    /// target; the walk stops at the first element that is not a Visual.
    /// </summary>
    private static bool Contem(object? origem, DependencyObject alvo)
    {
        for (var d = origem as DependencyObject; d is not null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
            if (ReferenceEquals(d, alvo)) return true;
        return false;
    }

    /// <summary>
    /// HSV to RGB: h is wrapped into 0–360, and its 60° sector picks the channel order. For h =
    /// 120, s = 1, v = 1: c = 1, x = 0, sector 2, giving (0, 255, 0).
    /// </summary>
    private static Color HsvToRgb(double h, double s, double v)
    {
        // The double modulo keeps hues in range: -30 becomes 330 and 360 becomes 0.
        h = ((h % 360) + 360) % 360;
        var c = v * s;
        var x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = v - c;
        double r1, g1, b1;
        switch ((int)(h / 60))
        {
            case 0: r1 = c; g1 = x; b1 = 0; break;
            case 1: r1 = x; g1 = c; b1 = 0; break;
            case 2: r1 = 0; g1 = c; b1 = x; break;
            case 3: r1 = 0; g1 = x; b1 = c; break;
            case 4: r1 = x; g1 = 0; b1 = c; break;
            default: r1 = c; g1 = 0; b1 = x; break;
        }
        // Channels are rounded to the nearest byte, not truncated.
        static byte B(double v) => (byte)Math.Round(v * 255);
        return Color.FromRgb(B(r1 + m), B(g1 + m), B(b1 + m));
    }

    /// <summary>
    /// Reverse of HsvToRgb: v is the largest channel, s is the spread divided by v, and h depends
    /// on which channel is largest. Grays, with spread 0, get hue 0, and black gets saturation 0.
    /// </summary>
    private static void RgbToHsv(Color col, out double h, out double s, out double v)
    {
        var r = col.R / 255.0;
        var g = col.G / 255.0;
        var b = col.B / 255.0;
        var mx = Math.Max(r, Math.Max(g, b));
        var mn = Math.Min(r, Math.Min(g, b));
        var d = mx - mn;
        v = mx;
        s = mx <= 0 ? 0 : d / mx;
        if (d <= 0)
            h = 0;
        else if (mx == r)
            h = 60 * ((g - b) / d % 6 + 6) % 360;
        else if (mx == g)
            h = 60 * ((b - r) / d + 2);
        else
            h = 60 * ((r - g) / d + 4);
        if (h < 0) h += 360;
    }

    /// <summary>
    /// Builds a rectangle from two corners given in any order, so dragging left or up still gives a
    /// positive width and height.
    /// </summary>
    private static Rect Norm(double x0, double y0, double x1, double y1) =>
        new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));

    /// <summary>
    /// Bounds are inclusive, so a point on the right or bottom edge still counts as inside.
    /// </summary>
    private bool InImage(Point p) => p.X >= 0 && p.Y >= 0 && p.X <= _iw && p.Y <= _ih;

    /// <summary>
    /// Clamps into the image, which keeps drag positions outside the window on the image edge.
    /// </summary>
    private Point Img(Point raw) =>
        new(Math.Clamp(raw.X, 0, _iw), Math.Clamp(raw.Y, 0, _ih));

    /// <summary>Coordenada do mouse no espaço de pixels da imagem: a tela é desenhada na
    /// proporção de 1 pixel físico = 1 pixel do canvas, corrigindo qualquer escala DPI.</summary>
    private Point ToPx(MouseEventArgs e)
    {
        // The position in DIP is multiplied by the scale: 100 DIP at scale 1.25 gives pixel 125.
        var p = e.GetPosition(this);
        return new Point(p.X * _scale, p.Y * _scale);
    }

    /// <summary>
    /// False when there is no selection.
    /// </summary>
    private bool InSel(Point p) => _sel is Rect r && r.Contains(p);

    /// <summary>
    /// Returns the first captured window whose rectangle contains the point, in the order the
    /// capture lists them.
    /// </summary>
    private Rect? FindWindow(Point p)
    {
        foreach (var w in _cap.Windows)
            if (w.Contains(p)) return w;
        return null;
    }

    /// <summary>
    /// True for events from inside the number editor, so a click there does not confirm the number.
    /// </summary>
    private bool FromNum(object? source)
    {
        for (var d = source as DependencyObject; d is not null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
            if (ReferenceEquals(d, NumEditor)) return true;
        return false;
    }

    /// <summary>Origem está dentro de alguma das barras ou caixas flutuantes?</summary>
    private bool FromUi(object? source)
    {
        // Same parent walk as Contem, checked against every floating panel at once; presses and
        // moves over these panels are left to their controls.
        for (var d = source as DependencyObject; d is not null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
            if (ReferenceEquals(d, Toolbar) || ReferenceEquals(d, OptionsBar)
                || ReferenceEquals(d, Editor) || ReferenceEquals(d, NumEditor)
                || ReferenceEquals(d, ArrowList) || ReferenceEquals(d, PickBox)) return true;
        return false;
    }

    /// <summary>
    /// Whether a popup is open is read from its Visibility rather than kept in a field.
    /// </summary>
    private bool ListOpen => ArrowList.Visibility == Visibility.Visible;
    private bool PickOpen => PickBox.Visibility == Visibility.Visible;

    /// <summary>
    /// Rectangle and ellipse use a border width that may be 0, instead of the stroke width.
    /// </summary>
    private bool BorderTool => _tool is ShapeKind.Rect or ShapeKind.Ellipse;

    /// <summary>Tamanho de traço da ferramenta ativa: formas fechadas têm borda de 0 a 20 px.</summary>
    private double ActiveW
    {
        // The wheel and the 1/2 keys go through this, so each group of tools keeps its own range:
        // a border may be 0, a stroke is at least 1.
        get => BorderTool ? _borderW : _width;
        set
        {
            if (BorderTool)
                _borderW = Math.Clamp(value, 0, 20);
            else
                _width = Math.Clamp(value, 1, 24);
        }
    }

    /// <summary>
    /// The text background ignores FillMode.Same and always uses the fill colour, with the chosen
    /// alpha.
    /// </summary>
    private Color? TextBgFor() => _fillMode == FillMode.None
        ? null : Color.FromArgb((byte)AlphaSteps[_alphaIdx], _fillColor.R, _fillColor.G, _fillColor.B);

    /// <summary>Preenchimento das formas: nenhum / cor da borda com a transparência / cor própria.</summary>
    private Color? FillFor() => _fillMode == FillMode.None ? null : Color.FromArgb(
        (byte)AlphaSteps[_alphaIdx],
        (_fillMode == FillMode.Same ? _color : _fillColor).R,
        (_fillMode == FillMode.Same ? _color : _fillColor).G,
        (_fillMode == FillMode.Same ? _color : _fillColor).B);

    /// <summary>Seleção em pixel da imagem (arredondada, dentro da imagem).</summary>
    private Int32Rect? SelPx()
    {
        // Each edge is clamped into the image and rounded half away from zero before the size is
        // taken: edges 10.4 and 110.6 give x 10 and width 101. A zero-sized result is null, which
        // blocks output and hides the bars.
        if (_sel is not Rect d) return null;
        var x = (int)Math.Round(Math.Clamp(d.Left, 0, _iw), MidpointRounding.AwayFromZero);
        var y = (int)Math.Round(Math.Clamp(d.Top, 0, _ih), MidpointRounding.AwayFromZero);
        var right = (int)Math.Round(Math.Clamp(d.Right, 0, _iw), MidpointRounding.AwayFromZero);
        var bottom = (int)Math.Round(Math.Clamp(d.Bottom, 0, _ih), MidpointRounding.AwayFromZero);
        return right > x && bottom > y ? new Int32Rect(x, y, right - x, bottom - y) : null;
    }

    private (byte r, byte g, byte b) PixelAt(int x, int y)
    {
        // Copies one pixel, with a stride of 4 bytes, from the Bgra32 view.
        var px = new byte[4];
        _pix.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        return (px[2], px[1], px[0]);          // Bgra -> (r, g, b)
    }

    /// <summary>
    /// RGB pads each value to three characters for the magnifier's fixed layout. Hex follows the
    /// settings for upper case and the leading '#': (255, 8, 0) gives "ff0800" or "#FF0800".
    /// </summary>
    private string ColorText(byte r, byte g, byte b, bool pad)
    {
        if (_colorRgb)
            return pad ? $"{r,3}, {g,3}, {b,3}" : $"{r}, {g}, {b}";
        var hex = $"{r:x2}{g:x2}{b:x2}";
        if (_st.HexMaiusculo) hex = hex.ToUpperInvariant();
        return _st.SemCerquilha ? hex : "#" + hex;
    }
    /// <summary>Pontos das 8 alças da seleção, em DIP (posição relativa ao canvas).</summary>
    private static Point[] HandlePointsDip(Rect r, double s)
    {
        // Corners and edge midpoints are divided by the scale. Their order matches the handle
        // cases in ResizeWithHandle: top-left, top, top-right, right, bottom-right, bottom,
        // bottom-left, left.
        var l = r.Left / s;
        var t = r.Top / s;
        var right = r.Right / s;
        var b = r.Bottom / s;
        var cx = (l + right) / 2;
        var cy = (t + b) / 2;
        return new[]
        {
            new Point(l, t), new Point(cx, t), new Point(right, t),
            new Point(right, cy), new Point(right, b), new Point(cx, b),
            new Point(l, b), new Point(l, cy),
        };
    }

    /// <summary>Índice da alça sob a posição (em DIP) ou -1.</summary>
    private int HitHandle(Point dip)
    {
        // Returns the first handle within HandleRadius, so on a tiny selection where handles
        // overlap, the lower index wins.
        if (_sel is not Rect r) return -1;
        var pts = HandlePointsDip(r, _scale);
        for (var i = 0; i < pts.Length; i++)
            if ((pts[i] - dip).Length <= HandleRadius) return i;
        return -1;
    }

    /// <summary>
    /// Setting a message redraws the overlay at once.
    /// </summary>
    private void SetAviso(string s)
    {
        _aviso = s;
        UpdateOverlay();
    }

    // ------------------------------------------------------------------- overlay

    private void UpdateOverlay()
    {
        if (_finished) return;  // janela já fechada: nada a atualizar
        // The overlay mixes two spaces: Dim and SelBorder take image-pixel coordinates, while the
        // labels, handles and bars are placed in DIP, hence the divisions by s.
        var s = _scale;
        Size inf = new(double.PositiveInfinity, double.PositiveInfinity);

        // A área selecionada fica clara, o resto escurece.
        if ((_sel ?? _hoverWin) is Rect d)
        {
            // The dimming is the whole image minus the rectangle, so only the selected or hovered
            // area stays bright.
            Dim.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, _iw, _ih)), new RectangleGeometry(d));
            SelBorder.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelBorder, d.Left);
            Canvas.SetTop(SelBorder, d.Top);
            SelBorder.Width = d.Width;
            SelBorder.Height = d.Height;
            // The hovered window gets a 2-unit border and a real selection a 1-unit border;
            // multiplying by s makes up for the stage's 1/s scale.
            SelBorder.StrokeThickness = (_sel is null ? 2 : 1) * s;

            // Medida da seleção, acima da borda (ou abaixo, se não couber).
            var wpx = 0;
            // The label shows the rounded pixel selection, or, with no selection, the hovered
            // window's size truncated to whole pixels.
            var hpx = 0;
            var sp = SelPx();
            if (sp is Int32Rect r) { wpx = r.Width; hpx = r.Height; }
            else if (_hoverWin is Rect hw) { wpx = (int)hw.Width; hpx = (int)hw.Height; }
            DimsText.Text = $"{wpx} × {hpx} px";
            DimsBox.Visibility = Visibility.Visible;
            DimsBox.Measure(inf);
            var sz = DimsBox.DesiredSize;
            // The label lines up with the selection's left edge and stays 2 DIP inside the window.
            // It sits 6 DIP above the top edge, or 6 DIP below it inside the area when there is no
            // room above.
            var lx = Math.Clamp(d.Left / s, 2, Math.Max(2, ViewW - sz.Width - 2));
            var ly = d.Top / s - sz.Height - 6;
            if (ly < 2) ly = d.Top / s + 6;
            Canvas.SetLeft(DimsBox, lx);
            Canvas.SetTop(DimsBox, ly);
        }
        else
        {
            Dim.Data = new RectangleGeometry(new Rect(0, 0, _iw, _ih));
            SelBorder.Visibility = Visibility.Collapsed;
            DimsBox.Visibility = Visibility.Collapsed;
        }

        // Alças de ajuste da seleção.
        if (_sel is Rect ha)
        {
            // Each dot is 7 DIP wide, so subtracting 3.5 centres it on its handle point.
            var pts = HandlePointsDip(ha, s);
            for (var i = 0; i < _handles.Length; i++)
            {
                Canvas.SetLeft(_handles[i], pts[i].X - 3.5);
                Canvas.SetTop(_handles[i], pts[i].Y - 3.5);
                _handles[i].Visibility = Visibility.Visible;
            }
        }
        else
        {
            foreach (var hh in _handles) hh.Visibility = Visibility.Collapsed;
        }

        // Editor de imagem: tira os guias de seleção que não fazem sentido com a imagem
        // inteira como área de desenho.
        if (_editor)
        {
            // Editor mode overrides the guides set above.
            Dim.Data = null;
            SelBorder.Visibility = Visibility.Collapsed;
            DimsBox.Visibility = Visibility.Collapsed;
            foreach (var hh in _handles) hh.Visibility = Visibility.Collapsed;
        }

        // Sem seleção nem janela sob o ponteiro, mostra a dica de atalhos.
        Hint.Visibility = _sel is null && _hoverWin is null ? Visibility.Visible : Visibility.Collapsed;
        // The hint is centred horizontally, 24 DIP from the top.
        if (Hint.Visibility == Visibility.Visible)
        {
            Hint.Measure(inf);
            Canvas.SetLeft(Hint, Math.Max(0, (ViewW - Hint.DesiredSize.Width) / 2));
            Canvas.SetTop(Hint, 24);
        }
        if (HelpPanel.Visibility == Visibility.Visible)
        {
            HelpPanel.Measure(inf);
            Canvas.SetLeft(HelpPanel, Math.Max(0, (ViewW - HelpPanel.DesiredSize.Width) / 2));
            Canvas.SetTop(HelpPanel, Math.Max(0, (ViewH - HelpPanel.DesiredSize.Height) / 2));
        }

        // The message box is centred horizontally, 40 DIP above the bottom edge.
        AvisoBox.Visibility = _aviso.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (AvisoBox.Visibility == Visibility.Visible)
        {
            AvisoText.Text = _aviso;
            AvisoBox.Measure(inf);
            Canvas.SetLeft(AvisoBox, Math.Max(0, (ViewW - AvisoBox.DesiredSize.Width) / 2));
            Canvas.SetTop(AvisoBox, Math.Max(0, ViewH - 40));
        }

        // Barras flutuantes — só com seleção confirmada e sem arrasto em curso.
        var floating = _sel is not null && SelPx() is not null && _dragStart is null && _handle < 0;
        // The options bar shows only for a drawing tool; with the eraser, only the toolbar shows.
        var editMode = floating && _tool is { } m && m != ShapeKind.Eraser;
        // Mosaic and text marker have their own controls, so the stroke palette is hidden for
        // them.
        var colorMode = editMode && _tool is not (ShapeKind.Mosaic or ShapeKind.TextMarker);
        var showTm = editMode && _tool == ShapeKind.TextMarker;
        TmPart.Visibility = showTm ? Visibility.Visible : Visibility.Collapsed;
        // The selected text-marker colour gets a thicker accent border.
        foreach (var (btn, col) in _tmSwatches)
        {
            var sel = col == _tmColor;
            btn.BorderThickness = new Thickness(sel ? 2 : 1);
            btn.BorderBrush = sel ? Accent : Frozen(Color.FromArgb(51, 0, 0, 0));
        }
        Toolbar.Visibility = floating ? Visibility.Visible : Visibility.Collapsed;
        OptionsBar.Visibility = editMode ? Visibility.Visible : Visibility.Collapsed;
        var showMosaic = editMode && _tool == ShapeKind.Mosaic;
        MosaicPart.Visibility = showMosaic ? Visibility.Visible : Visibility.Collapsed;
        var showText = editMode && _tool == ShapeKind.Text;
        TextPart.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        BtnBold.Tag = _bold ? "on" : null;
        BtnItalic.Tag = _italic ? "on" : null;
        BtnOutline.Tag = _outline ? "on" : null;
        if (_editingText)
        {
            ApplyEditorStyle();
            // While text is being typed, focus goes back to the text box unless a combo has it or
            // a grip is being dragged, so typing continues after clicking an option.
            if (!EditBox.IsKeyboardFocusWithin && !FontCombo.IsKeyboardFocusWithin
                && !SizeCombo.IsKeyboardFocusWithin && _edDrag == EdDrag.None)
                RefocusEditor();
        }
        BtnSize.Visibility = (showMosaic || showTm || showText) ? Visibility.Collapsed : Visibility.Visible;
        MosaicTypeIcon.Data = Geometry.Parse(_mosaicBlur
            ? "M10,3 A7,7 0 1,0 10.01,3 Z M10,6.5 A3.5,3.5 0 1,0 10.01,6.5 Z"
            : "M3,3 H8.5 V8.5 H3 Z M11.5,3 H17 V8.5 H11.5 Z M7.2,11.5 H12.8 V17 H7.2 Z");
        BtnMosaicType.ToolTip = _mosaicBlur ? "Desfoque (clique para pixelado)" : "Pixelado (clique para desfoque)";
        // The dash and style controls apply to lines and to rectangles and ellipses.
        StylePart.Visibility = editMode && (_tool == ShapeKind.Line || BorderTool)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnArrow.Visibility = editMode && _tool == ShapeKind.Line ? Visibility.Visible : Visibility.Collapsed;
        // The dropdown and picker are closed whenever the bar that anchors them disappears.
        if (!(editMode && _tool == ShapeKind.Line)) ArrowList.Visibility = Visibility.Collapsed;
        if (!editMode) PickBox.Visibility = Visibility.Collapsed;
        ColorPart.Visibility = colorMode ? Visibility.Visible : Visibility.Collapsed;
        // Fill controls appear for rectangle, ellipse and text.
        FillPart.Visibility = editMode && (BorderTool || _tool == ShapeKind.Text)
            ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (btn, t) in _toolButtons)
            btn.Tag = _tool == t ? "on" : null;
        // The undo and redo buttons are enabled only when their stacks hold something.
        BtnUndo.IsEnabled = _shapes.Count > 0;
        BtnRedo.IsEnabled = _redo.Count > 0;

        // The swatch that matches the colour being edited, fill or stroke, gets the accent border.
        foreach (var (btn, col) in _swatches)
        {
            var sel = col == (_editFill ? _fillColor : _color);
            btn.BorderThickness = new Thickness(sel ? 2 : 1);
            btn.BorderBrush = sel ? Accent : Frozen(Color.FromArgb(51, 0, 0, 0));
        }
        CurSwatch.Background = Frozen(_color);
        CurSwatch.BorderThickness = new Thickness(_editFill ? 1 : 2);
        CurSwatch.BorderBrush = _editFill ? Frozen(Color.FromArgb(51, 0, 0, 0)) : Accent;

        // The text tool shows its own background rule; other tools show the shape fill. The icon
        // is filled with that colour without its alpha.
        var fill = _tool == ShapeKind.Text ? TextBgFor() : FillFor();
        FillIcon.Data = fill is null
            ? Geometry.Parse("M3.5,4.5 H16.5 V15.5 H3.5 Z M3,17 L17,3")
            : Geometry.Parse("M3.5,4.5 H16.5 V15.5 H3.5 Z");
        FillIcon.Fill = fill is Color c ? Frozen(Color.FromRgb(c.R, c.G, c.B)) : null;
        BtnFillSwatch.Background = Frozen(_fillColor);
        BtnFillSwatch.BorderThickness = new Thickness(_editFill ? 2 : 1);
        BtnFillSwatch.BorderBrush = _editFill ? Accent : Frozen(Color.FromArgb(51, 0, 0, 0));
        // Example: alpha 191 shows 75%.
        OpacityText.Text = $"{(int)Math.Round(AlphaSteps[_alphaIdx] / 255.0 * 100)}%";

        // The size dot runs from 2 to 16 DIP. A border of 0–20 and a stroke of 1–24 each map
        // linearly onto that range: stroke 12 gives 2 + 11/23 × 14 ≈ 8.7.
        var nominal = BorderTool ? 2 + _borderW / BorderPresets[^1] * 14 : 2 + (_width - 1) / (SizePresets[^1] - 1) * 14;
        SizeDot.Width = SizeDot.Height = nominal;

        // The icon is rebuilt only when the style has changed since the last build.
        if (_iconFor != _lineStyle)
        {
            ArrowIconHost.Children.Clear();
            ArrowIconHost.Children.Add(MakeIcon(_lineStyle));
            _iconFor = _lineStyle;
        }
        foreach (var (btn, st) in _arrowItems) btn.Tag = st == _lineStyle ? "on" : null;

        DashIcon.StrokeDashArray = _dashed ? new DoubleCollection { 2.5, 1.6 } : null;
        BtnDash.Tag = _dashed ? "on" : null;

        // The bars are measured first, so PlaceFloating can use their desired sizes.
        if (floating && _sel is Rect r0)
        {
            Toolbar.Measure(inf);
            OptionsBar.Measure(inf);
            PlaceFloating(r0);
        }
        // Popups are placed last because they hang off buttons in the bars that were just
        // positioned.
        if (PickOpen) UpdatePickerVisual();
        if (ListOpen || PickOpen) PlacePopups();
    }

    private void PlacePopups()
    {
        // Forces a layout pass so TranslatePoint sees the bars at their new positions.
        Ui.UpdateLayout();
        Size inf = new(double.PositiveInfinity, double.PositiveInfinity);
        if (ListOpen)
        {
            ArrowList.Measure(inf);
            var sz = ArrowList.DesiredSize;
            var p = BtnArrow.TranslatePoint(new Point(0, 0), Ui);
            // The arrow list opens 2 DIP below its button, or above the button when it would run
            // past the bottom. Both axes are then clamped to stay 2 DIP inside the window.
            var y = p.Y + BtnArrow.ActualHeight + 2;
            if (y + sz.Height > ViewH - 2) y = Math.Max(2, p.Y - 2 - sz.Height);
            Canvas.SetLeft(ArrowList, Math.Clamp(p.X, 2, Math.Max(2, ViewW - sz.Width - 2)));
            Canvas.SetTop(ArrowList, Math.Clamp(y, 2, Math.Max(2, ViewH - sz.Height - 2)));
        }
        if (PickOpen && _pickAnchor is { } a)
        {
            PickBox.Measure(inf);
            var sz = PickBox.DesiredSize;
            var bar = OptionsBar.TranslatePoint(new Point(0, 0), Ui);
            var p = a.TranslatePoint(new Point(0, 0), Ui);
            // The picker goes below the whole options bar, not just its anchor, and above the bar
            // when there is no room; only its left edge follows the anchor button.
            var y = bar.Y + OptionsBar.ActualHeight + 4;
            if (y + sz.Height > ViewH - 2) y = Math.Max(2, bar.Y - 4 - sz.Height);
            Canvas.SetLeft(PickBox, Math.Clamp(p.X, 2, Math.Max(2, ViewW - sz.Width - 2)));
            Canvas.SetTop(PickBox, Math.Clamp(y, 2, Math.Max(2, ViewH - sz.Height - 2)));
        }
    }

    /// <summary>
    /// Tries three placements for the toolbar and the optional options bar: below the selection,
    /// above it with the options on top, or inside it near the bottom edge. Example: in a view 1000
    /// DIP high, a selection ending at 900 with a 40-DIP toolbar and 4 + 40 of options needs 900 +
    /// 6 + 84 = 990, which fits below.
    /// </summary>
    private void PlaceFloating(Rect sel)
    {
        var s = _scale;
        var selTop = sel.Top / s;
        var selR = sel.Right / s;
        var selB = sel.Bottom / s;
        var bar = Toolbar.DesiredSize;
        var optionsVisible = OptionsBar.Visibility == Visibility.Visible;
        var options = optionsVisible ? OptionsBar.DesiredSize : new Size(0, 0);
        // Group height: the toolbar, plus a 4-DIP gap and the options bar when it is visible.
        var groupH = bar.Height + (optionsVisible ? 4 + options.Height : 0);
        double top, optionsTop;
        if (selB + 6 + groupH <= ViewH)              // abaixo da área
        {
            top = selB + 6;
            optionsTop = top + bar.Height + 4;
        }
        else if (selTop - 6 - groupH >= 0)           // acima da área, opções por cima da barra
        {
            top = selTop - 6 - bar.Height;
            optionsTop = top - 4 - options.Height;
        }
        else                                         // dentro da área, junto à borda de baixo
        {
            top = selB - 6 - bar.Height;
            optionsTop = top + bar.Height + 4;
            // When the inside placement still pushes the options past the bottom, they move above
            // the toolbar.
            if (optionsVisible && optionsTop + options.Height > ViewH) optionsTop = top - 4 - options.Height;
        }

        // Alinhadas pela borda direita da área, sem sair da tela.
        var groupL = Math.Clamp(selR - bar.Width, 2, Math.Max(2, ViewW - bar.Width - 2));
        // The options bar takes the toolbar's left edge, clamped again for its own width.
        var alignL = Math.Clamp(groupL, 2, Math.Max(2, ViewW - options.Width - 2));
        // Final clamps keep both bars 2 DIP inside the window even when the selection covers the
        // whole view.
        top = Math.Clamp(top, 2, Math.Max(2, ViewH - bar.Height - 2));
        optionsTop = Math.Clamp(optionsTop, 2, Math.Max(2, ViewH - options.Height - 2));
        Canvas.SetLeft(Toolbar, groupL);
        Canvas.SetTop(Toolbar, top);
        Canvas.SetLeft(OptionsBar, alignL);
        Canvas.SetTop(OptionsBar, optionsTop);
    }

    // ------------------------------------------------------------------- lupa

    private void UpdateLupa()
    {
        if (_finished) return;  // janela já fechada
        // The magnifier is hidden in editor mode, with the pointer outside the image, while
        // drawing, moving or resizing, and whenever a tool is active on a selection.
        if (_editor || _hoverRaw is not Point raw || !InImage(raw) || _current is not null
            || _moving || _handle >= 0 || (_tool is not null && _sel is not null))
        {
            Lupa.Visibility = Visibility.Collapsed;
            return;
        }
        // The sample is LupaPx pixels square, at least 1 and at most the image size, around the
        // pointer, shifted to stay inside the image: with 15 px and the pointer at x = 3, x0 is 0
        // rather than -4.
        var size = Math.Max(1, (int)_st.LupaPx);
        var w = Math.Min(size, _iw);
        var h = Math.Min(size, _ih);
        var mx = Math.Clamp((int)raw.X, 0, _iw - 1);
        var my = Math.Clamp((int)raw.Y, 0, _ih - 1);
        var x0 = Math.Clamp(mx - w / 2, 0, _iw - w);
        var y0 = Math.Clamp(my - h / 2, 0, _ih - h);
        // The magnifier shows the raw capture, without annotations.
        LupaImg.Source = new CroppedBitmap(_base, new Int32Rect(x0, y0, w, h));

        // Cell size in DIP: 120 / 15 gives 8 per pixel. When the grid is on, a line is drawn at
        // every cell edge.
        var cw = LupaBox / w;
        var ch = LupaBox / h;
        var gridGeo = new GeometryGroup();
        if (_st.LupaGrade)
        {
            for (var i = 0; i <= w; i++)
                gridGeo.Children.Add(new LineGeometry(new Point(i * cw, 0), new Point(i * cw, LupaBox)));
            for (var j = 0; j <= h; j++)
                gridGeo.Children.Add(new LineGeometry(new Point(0, j * ch), new Point(LupaBox, j * ch)));
        }
        LupaGrid.Data = gridGeo;
        LupaCell.Width = cw;
        LupaCell.Height = ch;
        Canvas.SetLeft(LupaCell, (LupaBox - cw) / 2);
        Canvas.SetTop(LupaCell, (LupaBox - ch) / 2);

        // The colour and coordinates are those of the pointer pixel, clamped into the image.
        var (r, g, b) = PixelAt(mx, my);
        var txt = ColorText(r, g, b, pad: true);
        if (_st.LupaCoord) txt = $"({mx}, {my})\n" + txt;
        if (_st.LupaDicas) txt += "\nC copia • Shift muda formato";
        LupaText.Text = txt;

        // The text under the box takes 18 DIP, plus 16 for each optional line. The magnifier moves
        // left of or above the pointer when box and text would leave the window.
        var extra = 18 + (_st.LupaCoord ? 16 : 0) + (_st.LupaDicas ? 16 : 0);
        var px = raw.X / _scale;
        var py = raw.Y / _scale;
        var lx = px + LupaOffset;
        var ly = py + LupaOffset;
        if (lx + LupaBox > ViewW) lx = px - LupaOffset - LupaBox;
        if (ly + LupaBox + extra > ViewH) ly = py - LupaOffset - LupaBox - extra;
        Canvas.SetLeft(Lupa, lx);
        Canvas.SetTop(Lupa, ly);
        Lupa.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------- anotações

    private void RedrawShapes() =>
        Layer.SetCommitted(_shapes, _base);

    /// <summary>
    /// Committing clears the redo stack, so earlier undone shapes can no longer be redone.
    /// </summary>
    private void Commit(Shape s)
    {
        _shapes.Add(s);
        _redo.Clear();
        RedrawShapes();
    }

    private void Undo()
    {
        if (_shapes.Count == 0) return;
        var s = _shapes[^1];
        _shapes.RemoveAt(_shapes.Count - 1);
        // Undoing a marker gives its number back. Undoing a numbered arrow sets the next
        // suggestion to its number: undoing arrow 4 makes the next arrow suggest 4.
        if (s.Kind == ShapeKind.Marker) _markerN = Math.Max(1, _markerN - 1);
        if (IsNumbered(s) && int.TryParse(s.Text, out var n)) _arrowN = n;
        _redo.Add(s);
        RedrawShapes();
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        var s = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Mirror of Undo: a redone marker advances the counter, and redoing numbered arrow 4 makes
        // the next suggestion 5.
        if (s.Kind == ShapeKind.Marker) _markerN++;
        if (IsNumbered(s) && int.TryParse(s.Text, out var n)) _arrowN = n + 1;
        _shapes.Add(s);
        RedrawShapes();
    }

    /// <summary>
    /// Numbered arrows carry their number as text in Text.
    /// </summary>
    private static bool IsNumbered(Shape s) => s.Kind == ShapeKind.Arrow && s.ArrowStyle == ArrowStyle.Numbered;

    private void EraseAt(Point p)
    {
        // Searches from the top shape down and removes only the first hit, so each call erases at
        // most one shape.
        for (var i = _shapes.Count - 1; i >= 0; i--)
        {
            if (ShapeRenderer.Hit(_shapes[i], p, ShapeTol))
            {
                _shapes.RemoveAt(i);
                RedrawShapes();
                return;
            }
        }
    }

    private void StartShape(ShapeKind tool, Point p)
    {
        // A line with any style except Plain is stored as an arrow with the matching arrow style.
        var kind = tool == ShapeKind.Line && _lineStyle != LineStyle.Plain ? ShapeKind.Arrow : tool;
        var s = new Shape
        {
            Kind = kind,
            Color = kind == ShapeKind.TextMarker ? _tmColor : _color,
            Width = kind is ShapeKind.Rect or ShapeKind.Ellipse ? _borderW : _width,
            Text = string.Empty,
            Pts = new List<Point> { p, p },   // duplicados: arrasto vira o último ponto
            ArrowStyle = kind == ShapeKind.Arrow ? ArrowOf(_lineStyle) : ArrowStyle.Head,
            Fill = kind is ShapeKind.Rect or ShapeKind.Ellipse ? FillFor() : null,
            Level = kind == ShapeKind.Mosaic ? _mosaicLevel : 0,
            Blur = kind == ShapeKind.Mosaic && _mosaicBlur,
            Dashed = _dashed && kind is ShapeKind.Rect or ShapeKind.Ellipse or ShapeKind.Line or ShapeKind.Arrow,
        };
        if (kind is ShapeKind.Pen or ShapeKind.Highlight)
            s.Pts.RemoveAt(1);                // traço livre: os pontos vêm do arrasto
        _current = s;
    }

    /// <summary>Abre o editor do número sobre a bola da seta numerada recém-desenhada.</summary>
    private void BeginNumber(Shape s)
    {
        // The suggestion is capped at 99, the same limit as ConfirmNumber's two digits.
        _pendingSugerido = Math.Min(_arrowN, 99).ToString(System.Globalization.CultureInfo.InvariantCulture);
        s.Text = _pendingSugerido;
        _pendingNum = s;
        // The editor is a circle of the marker radius, in the shape's colour, centred on the
        // arrow's start point in DIP.
        var rr = ShapeRenderer.MarkerR(s.Width) / _scale;
        var cx = s.Pts[0].X / _scale;
        var cy = s.Pts[0].Y / _scale;
        NumEditor.Width = NumEditor.Height = rr * 2;
        NumEditor.CornerRadius = new CornerRadius(rr);
        NumEditor.Background = Frozen(s.Color);
        NumBox.FontSize = ShapeRenderer.MarkerR(s.Width) * 1.2 / _scale;
        Canvas.SetLeft(NumEditor, cx - rr);
        Canvas.SetTop(NumEditor, cy - rr);
        NumEditor.Visibility = Visibility.Visible;
        NumBox.Text = _pendingSugerido;
        ShowPendingPreview();
        // Focus waits for Input priority, so it happens after the mouse release that opened the
        // editor has been handled.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            NumBox.Focus();
            Keyboard.Focus(NumBox);
            NumBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ShowPendingPreview()
    {
        if (_pendingNum is not Shape s) return;
        // A textless clone is previewed so the pin and tail show under the number box while the
        // real shape keeps its suggested text.
        var copy = s.Clone();
        copy.Text = string.Empty;             // só o pino e a cauda, sem número ainda
        Layer.SetPreview(copy, _base);
    }

    /// <summary>Confirma o número digitado (até dois dígitos; em branco vale o sugerido),
    /// que passa a definir o próximo; com <paramref name="cancel"/> a seta é descartada.</summary>
    private void ConfirmNumber(bool cancel = false)
    {
        if (_pendingNum is not Shape s) return;
        // Keeps the first two digits of the typed text: "7a3" gives "73".
        var digits = new string(NumBox.Text.Where(ch => ch is >= '0' and <= '9').Take(2).ToArray());
        _pendingNum = null;
        NumEditor.Visibility = Visibility.Collapsed;
        Layer.SetPreview(null, _base);        // tira o preview do pino pendente
        // Focus returns to the window so the shortcut keys work again.
        Keyboard.Focus(this);
        if (cancel)
        {
            UpdateOverlay();
            return;
        }
        if (digits.Length == 0) digits = _pendingSugerido;
        var n = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture);
        s.Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Typing 7 makes the next suggestion 8; 99 stays 99.
        _arrowN = Math.Min(n + 1, 99);
        Commit(s);
        UpdateOverlay();
    }

    private void OnNumTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any input containing a non-digit is blocked; ConfirmNumber still filters the final text
        // down to digits.
        if (e.Text.Any(ch => ch is < '0' or > '9')) e.Handled = true;
    }

    private void OnNumKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; ConfirmNumber(false); }
        else if (e.Key == Key.Escape) { e.Handled = true; ConfirmNumber(true); }
    }

    private void AddMarker(Point p)
    {
        // The number is taken before the increment: the first marker is 1, the next 2.
        var n = _markerN;
        _markerN++;
        Commit(new Shape
        {
            Kind = ShapeKind.Marker,
            Color = _color,
            Width = _width,
            Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Pts = new List<Point> { p },
        });
    }

    /// <summary>Listas da parte de texto: famílias de fonte instaladas e tamanhos fixos.</summary>
    private void BuildTextOptions()
    {
        _textInit = true;
        // The starting text size comes from the stroke width through the renderer; LoadMemory may
        // replace it.
        _textSize = ShapeRenderer.TextPx(_width);
        // Installed font families are listed, sorted without regard to case.
        foreach (var fam in System.Windows.Media.Fonts.SystemFontFamilies
                                   .Select(x => x.Source)
                                   .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            FontCombo.Items.Add(fam);
        foreach (var sz in TextSizes)
            SizeCombo.Items.Add(sz.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FontCombo.SelectedItem = _fontName;
        SyncSizeCombo();
        _textInit = false;
    }

    /// <summary>Seleciona na lista o tamanho fixo mais próximo do atual; o tamanho em si
    /// continua o que era.</summary>
    private void SyncSizeCombo()
    {
        // Picks the nearest size by absolute difference, the first one on ties: 19.5 is 1.5 from
        // both 18 and 21, so 18 is selected.
        var nearest = TextSizes.OrderBy(v => Math.Abs(v - _textSize)).First();
        SizeCombo.SelectedItem = nearest.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Devolve o foco ao editor de texto depois de um clique nas opções de texto,
    /// agendado para depois do evento em curso.</summary>
    private void RefocusEditor()
    {
        if (!_editingText) return;
        // Deferred so the click that took focus to the option button finishes first; the caret is
        // then placed at the end of the text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EditBox.Focus();
            Keyboard.Focus(EditBox);
            EditBox.CaretIndex = EditBox.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Toggles reach the open text box through UpdateOverlay, which calls ApplyEditorStyle while
    /// text is being edited.
    /// </summary>
    private void OnBoldClick(object sender, RoutedEventArgs e) { _bold = !_bold; UpdateOverlay(); RefocusEditor(); }
    private void OnItalicClick(object sender, RoutedEventArgs e) { _italic = !_italic; UpdateOverlay(); RefocusEditor(); }
    private void OnOutlineClick(object sender, RoutedEventArgs e) { _outline = !_outline; UpdateOverlay(); RefocusEditor(); }

    private void OnFontChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while the code itself is changing the selection.
        if (_textInit || FontCombo.SelectedItem is not string fam) return;
        _fontName = fam;
        UpdateOverlay();
        RefocusEditor();
    }

    private void OnTextSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_textInit || SizeCombo.SelectedItem is not string s) return;
        // A size entry that cannot be parsed leaves the size unchanged.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var v))
            _textSize = v;
        UpdateOverlay();
        RefocusEditor();
    }

    /// <summary>Texto em andamento no mesmo corpo, peso, itálico e cor do resultado,
    /// com o fundo escolhido (ou um cinza translúcido quando não há fundo).</summary>
    private void ApplyEditorStyle()
    {
        // The size is in image pixels and is divided by the scale so the box matches the final
        // text on screen; line height is fixed at 1.25 × font size.
        var fpx = _textSize / _scale;
        EditBox.FontFamily = new System.Windows.Media.FontFamily(_fontName);
        EditBox.FontSize = fpx;
        EditBox.FontWeight = _bold ? FontWeights.Bold : FontWeights.Normal;
        EditBox.FontStyle = _italic ? FontStyles.Italic : FontStyles.Normal;
        EditBox.Foreground = Frozen(_color);
        EditBox.CaretBrush = Frozen(_color);
        var bg = TextBgFor();
        EditFrame.Background = bg is Color c ? Frozen(c) : Frozen(Color.FromArgb(0x33, 0x80, 0x80, 0x80));
        System.Windows.Controls.TextBlock.SetLineStackingStrategy(EditBox, LineStackingStrategy.BlockLineHeight);
        System.Windows.Controls.TextBlock.SetLineHeight(EditBox, fpx * 1.25);
    }

    /// <summary>A alça de mover desloca o texto; a de tamanho muda o corpo na proporção
    /// da distância até a origem do texto.</summary>
    private void OnGripDown(object sender, MouseButtonEventArgs e)
    {
        // The start state is recorded so every move is measured from the press.
        _edDrag = sender == MoveGrip ? EdDrag.Move : EdDrag.Size;
        _edStart = e.GetPosition(Ui);
        _edPos0 = _textPx;
        _edSize0 = _textSize;
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void OnGripMove(object sender, MouseEventArgs e)
    {
        if (_edDrag == EdDrag.None || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(Ui);
        if (_edDrag == EdDrag.Move)
        {
            // Moving converts the DIP offset to pixels and keeps the origin inside the image, 4
            // pixels short of the right and bottom edges.
            var x = Math.Clamp(_edPos0.X + (p.X - _edStart.X) * _scale, 0, Math.Max(0, _iw - 4));
            var y = Math.Clamp(_edPos0.Y + (p.Y - _edStart.Y) * _scale, 0, Math.Max(0, _ih - 4));
            _textPx = new Point(x, y);
            Canvas.SetLeft(Editor, x / _scale - 3);
            Canvas.SetTop(Editor, y / _scale - 1);
        }
        else
        {
            var ox = _edPos0.X / _scale;
            var oy = _edPos0.Y / _scale;
            // Size scales with the distance from the text origin measured as dx + dy, which is at
            // least 20 DIP at the start. Example: 21 px text grabbed 40 DIP from the origin and
            // dragged to 80 becomes 42, clamped to 8–200.
            var d0 = Math.Max(20, _edStart.X - ox + (_edStart.Y - oy));
            var fator = (p.X - ox + (p.Y - oy)) / d0;
            _textSize = Math.Clamp(Math.Round(_edSize0 * fator), 8, 200);
            // The guard stops SyncSizeCombo's list selection from replacing _textSize with the
            // rounded list value.
            _textInit = true;
            SyncSizeCombo();
            _textInit = false;
            ApplyEditorStyle();
        }
        e.Handled = true;
    }

    private void OnGripUp(object sender, MouseButtonEventArgs e)
    {
        if (_edDrag == EdDrag.None) return;
        _edDrag = EdDrag.None;
        ((UIElement)sender).ReleaseMouseCapture();
        RefocusEditor();
        e.Handled = true;
    }

    private void BeginText(Point p)
    {
        // Opening the editor only prepares the box; the shape itself is created by CommitText.
        _editingText = true;
        _textPx = p;
        EditBox.Text = string.Empty;
        ApplyEditorStyle();
        Canvas.SetLeft(Editor, p.X / _scale - 3);     // 3px = Border + Padding do EditFrame
        Canvas.SetTop(Editor, p.Y / _scale - 1);
        Editor.Visibility = Visibility.Visible;
        // Focus is deferred until the current mouse event has finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EditBox.Focus();
            Keyboard.Focus(EditBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void EndText()
    {
        _editingText = false;
        Editor.Visibility = Visibility.Collapsed;
        EditBox.Text = string.Empty;
        // The keyboard goes back to the window so the shortcuts work again.
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Called on Enter, on tool changes and from Finish, so text being typed reaches the image in
    /// each of those cases.
    /// </summary>
    private void CommitText()
    {
        // Trailing line breaks are dropped, so empty text or text made only of line breaks adds
        // nothing.
        var txt = EditBox.Text.TrimEnd('\r', '\n');
        EndText();
        if (txt.Length > 0)
            Commit(new Shape
            {
                Kind = ShapeKind.Text,
                Color = _color,
                Width = _width,
                FontName = _fontName,
                PxSize = _textSize,
                Bold = _bold,
                Italic = _italic,
                Outline = _outline,
                Fill = TextBgFor(),
                Text = txt,
                Pts = new List<Point> { _textPx },
            });
        UpdateOverlay();
    }

    // ------------------------------------------------------------------- áreas anteriores

    private void ReuseArea(bool withShapes)
    {
        // R and Shift+R reuse the last history entry's area, normalised and clamped to this image.
        // Annotations come along only with Shift and when the image size matches, because shape
        // points are in image pixels.
        if (_hist.Count == 0) { SetAviso("Ainda não há um recorte anterior para reutilizar."); return; }
        var e = _hist[^1];
        var x0 = Math.Clamp(Math.Min(e.Sel.A.X, e.Sel.B.X), 0, _iw);
        var y0 = Math.Clamp(Math.Min(e.Sel.A.Y, e.Sel.B.Y), 0, _ih);
        var x1 = Math.Clamp(Math.Max(e.Sel.A.X, e.Sel.B.X), 0, _iw);
        var y1 = Math.Clamp(Math.Max(e.Sel.A.Y, e.Sel.B.Y), 0, _ih);
        // Clamping can shrink an area saved from a larger screen; less than 2 px on either axis is
        // refused.
        if (x1 - x0 < 2 || y1 - y0 < 2)
        {
            SetAviso("A área do último recorte não cabe nesta tela.");
            return;
        }
        _sel = new Rect(x0, y0, x1 - x0, y1 - y0);
        _hoverWin = null;
        _histIdx = _hist.Count - 1;
        if (withShapes && e.Dims == (_iw, _ih))
        {
            _shapes.Clear();
            _shapes.AddRange(e.Shapes.Select(s => s.Clone()));
            _redo.Clear();
            RedrawShapes();
            SetAviso("Área e anotações do último recorte reutilizadas.");
        }
        else SetAviso("Área do último recorte reutilizada (Shift+R inclui as anotações).");
    }

    private void Replay(int dir)
    {
        if (_hist.Count == 0) { SetAviso("O histórico de recortes está vazio."); return; }
        var n = _hist.Count;
        // The first replay starts at the newest entry for ',' and at the oldest for '.'. Later
        // steps move by one and stop at the ends instead of wrapping.
        var idx = _histIdx < 0
            ? dir < 0 ? n - 1 : 0
            : Math.Clamp(_histIdx + dir, 0, n - 1);
        _histIdx = idx;
        var e = _hist[idx];
        // The entry's corners are clamped into this image. Shapes are loaded only from entries of
        // the same size; otherwise the current shapes stay.
        _sel = new Rect(Img(e.Sel.A), Img(e.Sel.B));
        if (e.Dims == (_iw, _ih))
        {
            _shapes.Clear();
            _shapes.AddRange(e.Shapes.Select(s => s.Clone()));
            _redo.Clear();
            RedrawShapes();
        }
        SetAviso($"Recorte {idx + 1} de {n} do histórico.");
    }

    private void CopyColorUnderCursor()
    {
        // Needs a known pointer inside the image; copies the same text format as the magnifier,
        // without the padding.
        if (_hoverRaw is not Point raw || !InImage(raw)) return;
        var x = Math.Clamp((int)raw.X, 0, _iw - 1);
        var y = Math.Clamp((int)raw.Y, 0, _ih - 1);
        var (r, g, b) = PixelAt(x, y);
        var txt = ColorText(r, g, b, pad: false);
        // Another process can be holding the clipboard, so a failure becomes a message instead of
        // an exception.
        try { System.Windows.Clipboard.SetText(txt); }
        catch (Exception) { SetAviso("Não foi possível acessar a área de transferência."); return; }
        SetAviso("Cor " + txt + " copiada. Use a tecla de colar para fixá-la.");
    }

    // ------------------------------------------------------------------- coordenadas

    private void ResizeWithHandle(Point p)
    {
        // Only the edges that belong to the dragged handle move. Norm then reorders them, so
        // dragging a corner past the opposite edge flips the rectangle instead of giving it a
        // negative size.
        if (_sel is not Rect r) return;
        var left = r.Left;
        var top = r.Top;
        var right = r.Right;
        var bottom = r.Bottom;
        switch (_handle)
        {
            case 0: left = p.X; top = p.Y; break;       // NW
            case 1: top = p.Y; break;                   // N
            case 2: right = p.X; top = p.Y; break;      // NE
            case 3: right = p.X; break;                 // E
            case 4: right = p.X; bottom = p.Y; break;   // SE
            case 5: bottom = p.Y; break;                // S
            case 6: left = p.X; bottom = p.Y; break;    // SW
            default: left = p.X; break;                 // W
        }
        _sel = Norm(left, top, right, bottom);
    }

    private void DragSelection(double dx, double dy)
    {
        if (_sel is not Rect r) return;
        // The offset is limited so the selection stops at the image edges and keeps its size: with
        // Left at 5, a move of -10 becomes -5.
        dx = Math.Clamp(dx, -r.Left, _iw - r.Right);
        dy = Math.Clamp(dy, -r.Top, _ih - r.Bottom);
        _sel = new Rect(r.Left + dx, r.Top + dy, r.Width, r.Height);
    }

    /// <summary>Setas do teclado, no espaço de coordenadas da imagem: Ctrl amplia a
    /// borda na direção pressionada, Shift reduz pelo lado oposto, sem modificador move tudo.
    /// Recusa passo que colapsaria a seleção abaixo de 2 px.</summary>
    private void MoveSelection(double dx, double dy, bool ctrl, bool shift)
    {
        if (_sel is not Rect r) return;
        double l = r.Left, t = r.Top, rt = r.Right, b = r.Bottom;
        // Ctrl grows the edge on the arrow's side: Left moves the left edge out by 1.
        if (ctrl)
        {
            if (dx < 0) l -= 1; else if (dx > 0) rt += 1;
            if (dy < 0) t -= 1; else if (dy > 0) b += 1;
        }
        else if (shift)
        {
            // Shift shrinks from the opposite side: Left pulls the right edge in by 1.
            if (dx < 0) rt -= 1; else if (dx > 0) l += 1;
            if (dy < 0) b -= 1; else if (dy > 0) t += 1;
        }
        else { l += dx; rt += dx; t += dy; b += dy; }
        if (rt - l < 2 || b - t < 2) return;
        // Each edge is clamped into the image on its own.
        _sel = Norm(Math.Clamp(l, 0, _iw), Math.Clamp(t, 0, _ih), Math.Clamp(rt, 0, _iw), Math.Clamp(b, 0, _ih));
    }

    // ------------------------------------------------------------------- mouse

    private void HandleLeftClick(Point p)
    {
        // A click, meaning press and release without a drag, with the text, marker or eraser tool
        // acts only inside the selection.
        if (_tool == ShapeKind.Text && InSel(p))
        {
            BeginText(p);
            return;
        }
        if (_tool == ShapeKind.Marker && InSel(p))
        {
            AddMarker(p);
            return;
        }
        if (_tool == ShapeKind.Eraser && InSel(p))
        {
            EraseAt(p);
            return;
        }
        // With no tool and no selection, a click selects the window under the pointer, or the
        // whole image when no window is there; with auto-copy the window finishes at once.
        if (_tool is null && _sel is null)
        {
            var area = FindWindow(p) ?? new Rect(0, 0, _iw, _ih);
            _sel = area;
            _hoverWin = null;
            if (_autoCopy) Finish(SnipAction.Copy);
        }
    }

    private BitmapSource? BuildOutput()
    {
        // Shapes are rendered on the full image and then cropped, so a shape crossing the
        // selection edge is cut there.
        if (SelPx() is not Int32Rect r) return null;
        var rendered = ShapeRenderer.Render(_base, _shapes);
        var cropped = new CroppedBitmap(rendered, r);
        if (cropped.CanFreeze) cropped.Freeze();
        return cropped;
    }

    /// <summary>Lembra a área recortada no histórico, limitado ao máximo das configurações.</summary>
    private void Remember()
    {
        if (_sel is not Rect r) return;
        // Stores the corners, cloned shapes and image size, so ReuseArea and Replay can restore
        // them and check that the size matches.
        _hist.Add(new HistEntry
        {
            Sel = (new Point(r.Left, r.Top), new Point(r.Right, r.Bottom)),
            Shapes = _shapes.Select(s => s.Clone()).ToList(),
            Dims = (_iw, _ih),
        });
        // The oldest entries are dropped first; a maximum of 0 empties the list.
        var max = Math.Max(0, (int)_st.HistoricoMax);
        if (_hist.Count > max) _hist.RemoveRange(0, _hist.Count - max);
    }

    private void Finish(SnipAction action)
    {
        if (_finished) return;   // só a primeira ação vale
        BitmapSource? img = null;
        // Every action except Cancel needs an image. An empty selection returns without setting
        // _finished, so the user can keep working.
        if (action != SnipAction.Cancel)
        {
            if (_editingText) CommitText();    // o texto em edição entra na imagem entregue
            img = BuildOutput();
            if (img is null) return;           // seleção vazia — nada a entregar
            Remember();
        }
        // Set before the event is raised, so work done by its handlers cannot start a second
        // Finish.
        _finished = true;
        Finished?.Invoke(action, img);
        if (action is SnipAction.Save or SnipAction.QuickSave)
        {
            _finished = false;   // salvar não fecha a janela: quem trata a ação decide
            return;
        }
        // Close runs after the event; OnClosing lets it through because _finished is set.
        Close();
    }

    // ------------------------------------------------------------------- eventos da janela

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ignored once finished and while the text box is open.
        if (_finished || _editingText) return;
        // Clicking anywhere except the number editor confirms the pending number first.
        if (_pendingNum is not null && !FromNum(e.OriginalSource)) ConfirmNumber();
        if (ListOpen || PickOpen)   // clique fora da lista/seletor os fecha
        {
            // Clicks on the buttons that open the popups are left out, so those buttons' own
            // handlers can toggle them.
            var fecheLista = ListOpen && !Contem(e.OriginalSource, ArrowList) && !Contem(e.OriginalSource, BtnArrow);
            var fechePaleta = PickOpen && !Contem(e.OriginalSource, PickBox)
                && !Contem(e.OriginalSource, BtnRainCur) && !Contem(e.OriginalSource, BtnRainFill);
            if (fecheLista) ArrowList.Visibility = Visibility.Collapsed;
            if (fechePaleta) ClosePicker();
            if (fecheLista || fechePaleta) UpdateOverlay();
        }
        // Presses on the bars belong to their controls.
        if (FromUi(e.OriginalSource)) return;
        if (e.ChangedButton != MouseButton.Left) return;
        var px = ToPx(e);
        var p = Img(px);
        var dipPos = e.GetPosition(this);
        _hoverRaw = px;
        _pressed = true;
        _dragged = false;
        _pressPx = p;
        _lastPt = p;
        // The mouse is captured so the drag keeps receiving moves and the release, even outside
        // the window.
        CaptureMouse();

        // Order of checks: a handle under the pointer (not in editor mode), then the eraser, then
        // drawing inside the selection, then moving the selection, then starting a new one.
        var onHandle = _editor ? -1 : HitHandle(dipPos);
        if (onHandle >= 0)
        {
            _handle = onHandle;
        }
        else if (_tool == ShapeKind.Eraser && InSel(p))
        {
            EraseAt(p);
        }
        else if (_tool is { } t && InSel(p))
        {
            // Text and marker act on release in HandleLeftClick, so no shape is started for them
            // here.
            if (t is not ShapeKind.Text and not ShapeKind.Marker)
                StartShape(t, p);
        }
        else if (!_editor)
        {
            if (_tool is null && _sel is not null && InSel(p))
            {
                _moving = true;
            }
            else
            {
                // Pressing outside the selection, or with none, starts a new selection and drops
                // the tool; the _tool setter then stores that tool's options.
                _dragStart = p;
                _sel = new Rect(p.X, p.Y, 0, 0);
                _tool = null;
            }
        }
        UpdateOverlay();
        UpdateLupa();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_finished) return;  // janela já fechada
        if (!_pressed)
        {
            if (FromUi(e.OriginalSource))
            {
                // Ponteiro sobre as barras: nada de lupa nem destaque de janela.
                _hoverRaw = null;
                _hoverWin = null;
            }
            else
            {
                var px = ToPx(e);
                _hoverRaw = px;
                // Windows are highlighted only while nothing is selected.
                _hoverWin = _sel is null && InImage(px) ? FindWindow(Img(px)) : null;
            }
            UpdateOverlay();
            UpdateLupa();
            return;
        }
        var raw = ToPx(e);
        var p = Img(raw);
        _hoverRaw = raw;
        // The gesture becomes a drag once the pointer is more than 2 px from the press on either
        // axis.
        if (!_dragged && (Math.Abs(p.X - _pressPx.X) > 2 || Math.Abs(p.Y - _pressPx.Y) > 2))
            _dragged = true;

        // One action per move, in the same order of checks as the press.
        if (_handle >= 0 && _sel is not null)
            ResizeWithHandle(p);
        else if (_tool == ShapeKind.Eraser)
            EraseAt(p);
        else if (_current is Shape cur)
        {
            // Freehand strokes append every position; two-point shapes only move their end point.
            if (cur.Kind is ShapeKind.Pen or ShapeKind.Highlight)
                cur.Pts.Add(p);
            else if (cur.Pts.Count > 1) cur.Pts[1] = p;
            Layer.SetPreview(cur, _base);
        }
        else if (_moving && _sel is not null)
            DragSelection(p.X - _lastPt.X, p.Y - _lastPt.Y);
        else if (_dragStart is Point st)
            _sel = Norm(st.X, st.Y, p.X, p.Y);
        // DragSelection moves by the change since the previous move, so _lastPt must be updated
        // after every move.
        _lastPt = p;
        UpdateOverlay();
        UpdateLupa();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_finished) return;  // janela já fechada
        if (e.ChangedButton == MouseButton.Left)
        {
            // Só a soltura de um clique que começou na tela conta.
            if (!_pressed) return;
            _pressed = false;
            ReleaseMouseCapture();
            // The drag flag is read before the fields below are reset.
            var dragged = _dragged;
            var p = Img(ToPx(e));
            if (_current is Shape cur)
            {
                _current = null;
                Layer.SetPreview(null, _base);
                // Shapes too small to see are dropped: freehand strokes always count, while other
                // shapes need their end more than 2 px from their start.
                var hasSize = cur.Kind is not (ShapeKind.Text or ShapeKind.Marker)
                    && (cur.Kind is ShapeKind.Pen or ShapeKind.Highlight
                        || cur.Pts.Count > 1
                           && (Math.Abs(cur.Pts[0].X - cur.Pts[1].X) > 2 || Math.Abs(cur.Pts[0].Y - cur.Pts[1].Y) > 2));
                if (hasSize)
                {
                    if (IsNumbered(cur))
                        BeginNumber(cur);        // o pino só é fixado depois do número
                    else
                        Commit(cur);
                }
            }
            var newArea = _dragStart is not null;
            _dragStart = null;
            _moving = false;
            _handle = -1;
            // Selections under 3 px on either axis are cleared, which turns a plain click into the
            // window pick in HandleLeftClick.
            if (_sel is Rect hr && (hr.Width < 3 || hr.Height < 3))
                _sel = null;                    // clique simples, sem arrasto
            // Auto-copy finishes only after a new selection drawn by dragging.
            if (_sel is not null && newArea && dragged && _autoCopy)
            {
                Finish(SnipAction.Copy);
                return;
            }
            // A double-click with no tool copies the current selection.
            if (e.ClickCount == 2 && _tool is null && _sel is not null && !_editor)
            {
                Finish(SnipAction.Copy);
                return;
            }
            if (!dragged)
            {
                HandleLeftClick(p);
                if (_finished) return;
            }
            UpdateOverlay();
            UpdateLupa();
            return;
        }
        // Releases of the right and middle buttons are ignored while typing or over the bars.
        if (_editingText || FromUi(e.OriginalSource)) return;
        if (_editor)
        {
            if (e.ChangedButton == MouseButton.Right && _tool is not null) { _tool = null; UpdateOverlay(); }
            return;
        }
        // The right button backs out one step at a time: first the tool, then the selection, and
        // finally it cancels the window.
        if (e.ChangedButton == MouseButton.Right)
        {
            if (_tool is not null) _tool = null;
            else if (_sel is not null) _sel = null;
            else
            {
                Finish(SnipAction.Cancel);
                return;
            }
            UpdateOverlay();
            UpdateLupa();
            return;
        }
        // A middle click pins the selection.
        if (e.ChangedButton == MouseButton.Middle && _sel is not null)
            Finish(SnipAction.Pin);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel changes the width by one per notch, only for drawing tools; the eraser is
        // excluded.
        if (_finished || _editingText || _pendingNum is not null) return;
        if (_tool is not null && _tool is not ShapeKind.Eraser)
        {
            ActiveW += Math.Sign(e.Delta);
            e.Handled = true;
            UpdateOverlay();
        }
    }

    /// <summary>Passa ao próximo tamanho de traço (ou de borda), voltando ao primeiro.</summary>
    private void OnSizeClick(object sender, RoutedEventArgs e)
    {
        if (BorderTool)
        {
            // Moves to the first preset larger than the current value and wraps to the first
            // preset after the last: width 5 goes to 6, and 24 goes back to 1.
            var i = Array.FindIndex(BorderPresets, v => v > _borderW);
            _borderW = i < 0 ? BorderPresets[0] : BorderPresets[i];
        }
        else
        {
            var i = Array.FindIndex(SizePresets, v => v > _width);
            _width = i < 0 ? SizePresets[0] : SizePresets[i];
        }
        UpdateOverlay();
    }

    /// <summary>Abre/fecha a lista de modelos de linha/seta.</summary>
    private void OnArrowBoxClick(object sender, RoutedEventArgs e)
    {
        // Closing the picker first keeps at most one popup open.
        ClosePicker();
        ArrowList.Visibility = ListOpen ? Visibility.Collapsed : Visibility.Visible;
        UpdateOverlay();
    }

    private void BuildTextMarkerColors()
    {
        var sw = (Style)FindResource("Swatch");
        foreach (var (nome, col) in TmColors)
        {
            var b = new Button { Style = sw, Background = Frozen(col), Width = 22, Height = 22, Margin = new Thickness(2, 0, 2, 0), ToolTip = nome };
            // Text-marker swatches set only the marker colour.
            b.Click += (_, _) => { _tmColor = col; UpdateOverlay(); };
            _tmSwatches.Add((b, col));
            TmPart.Children.Add(b);
        }
    }

    /// <summary>Inverte o tipo de mosaico entre pixelado e desfoque.</summary>
    private void OnMosaicTypeClick(object sender, RoutedEventArgs e)
    {
        // The type applies to mosaic shapes started afterwards, through StartShape.
        _mosaicBlur = !_mosaicBlur;
        UpdateOverlay();
    }

    /// <summary>Atualiza o nível do mosaico.</summary>
    private void OnMosaicLevelChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _mosaicLevel = (int)Math.Round(e.NewValue);
        // The label is updated only when it already exists.
        if (MosaicValue is not null) MosaicValue.Text = _mosaicLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Liga/desliga o tracejado da ferramenta ativa.</summary>
    private void OnDashClick(object sender, RoutedEventArgs e)
    {
        // The dash flag is stored per tool and is used only by rectangle, ellipse, line and arrow
        // shapes.
        _dashed = !_dashed;
        UpdateOverlay();
    }

    /// <summary>Abrem o seletor de cor: um para a cor do traço, outro para a do fundo.</summary>
    private void OnRainCurClick(object sender, RoutedEventArgs e) => OpenPicker(CurSwatch, false);
    private void OnRainFillClick(object sender, RoutedEventArgs e) => OpenPicker(BtnFillSwatch, true);

    private void OpenPicker(Button anchor, bool fill)
    {
        // O mesmo seletor aberto de novo → fecha.
        if (PickOpen && _pickFill == fill) { ClosePicker(); UpdateOverlay(); return; }
        // Opening closes the arrow list and points swatch clicks at the same target as the picker;
        // the picker starts from the HSV of the colour it edits.
        ArrowList.Visibility = Visibility.Collapsed;
        _pickAnchor = anchor;
        _pickFill = fill;
        _editFill = fill;
        RgbToHsv(fill ? _fillColor : _color, out _pH, out _pS, out _pV);
        PickBox.Visibility = Visibility.Visible;
        UpdateOverlay();
    }

    private void ClosePicker()
    {
        PickBox.Visibility = Visibility.Collapsed;
        // Ends any picker drag in progress.
        _pickDrag = 0;
    }

    private void UpdatePickerVisual()
    {
        var col = HsvToRgb(_pH, _pS, _pV);
        // The square's background is the pure hue. The marks put saturation along x, value
        // inverted along y, and hue along the strip's height.
        SvArea.Background = Frozen(HsvToRgb(_pH, 1, 1));
        Canvas.SetLeft(SvMark, _pS * SvArea.Width - 5);
        Canvas.SetTop(SvMark, (1 - _pV) * SvArea.Height - 5);
        Canvas.SetTop(HueMark, _pH / 360 * HueArea.Height - 1.5);
        PickPrev.Background = Frozen(col);
    }

    private void ApplyPicker()
    {
        var col = HsvToRgb(_pH, _pS, _pV);
        // Picking a fill colour also switches fill to Custom.
        if (_pickFill) { _fillColor = col; _fillMode = FillMode.Custom; }
        else _color = col;
        UpdateOverlay();
    }

    private void OnPickDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // The press decides which area is dragged; the box captures the mouse so the drag
        // continues outside it.
        if (Contem(e.OriginalSource, SvArea)) _pickDrag = 1;
        else if (Contem(e.OriginalSource, HueArea)) _pickDrag = 2;
        else return;
        PickBox.CaptureMouse();
        e.Handled = true;
        PickAt(e);
    }

    private void OnPickMove(object sender, MouseEventArgs e)
    {
        if (_pickDrag == 0) return;
        e.Handled = true;
        PickAt(e);
    }

    private void OnPickUp(object sender, MouseButtonEventArgs e)
    {
        if (_pickDrag == 0) return;
        _pickDrag = 0;
        PickBox.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void PickAt(MouseEventArgs e)
    {
        if (_pickDrag == 1)
        {
            var p = e.GetPosition(SvArea);
            // Positions are clamped into the area: the left edge is saturation 0 and the top is
            // value 1. On the strip, the top is hue 0 and the bottom 360.
            _pS = Math.Clamp(p.X / SvArea.Width, 0, 1);
            _pV = 1 - Math.Clamp(p.Y / SvArea.Height, 0, 1);
        }
        else if (_pickDrag == 2)
        {
            var p = e.GetPosition(HueArea);
            _pH = Math.Clamp(p.Y / HueArea.Height, 0, 1) * 360;
        }
        ApplyPicker();
    }

    /// <summary>Clicar numa caixa de Cor ou Fundo a escolhe para edição.</summary>
    private void OnCurSwatchClick(object sender, RoutedEventArgs e) { _editFill = false; UpdateOverlay(); }

    private void OnFillSwatchClick(object sender, RoutedEventArgs e)
    {
        _editFill = true;
        // Editing the fill of a tool with no fill turns fill on with the custom colour.
        if (_fillMode == FillMode.None) _fillMode = FillMode.Custom;
        UpdateOverlay();
    }

    /// <summary>Modo do fundo: nenhum / cor da borda / cor própria; no texto, só
    /// nenhum / cor própria.</summary>
    private void OnFillModeClick(object sender, RoutedEventArgs e)
    {
        // Text has no border colour to reuse, so it only switches between no fill and the custom
        // colour.
        if (_tool == ShapeKind.Text)
            _fillMode = _fillMode == FillMode.None ? FillMode.Custom : FillMode.None;
        else
            _fillMode = _fillMode switch
            {
                FillMode.None => FillMode.Same,
                FillMode.Same => FillMode.Custom,
                _ => FillMode.None,
            };
        UpdateOverlay();
    }

    /// <summary>Cicla o nível de transparência do Fundo por clique.</summary>
    private void OnOpacityClick(object sender, RoutedEventArgs e)
    {
        // Wraps from 25% back to 100%.
        _alphaIdx = (_alphaIdx + 1) % AlphaSteps.Length;
        UpdateOverlay();
    }

    /// <summary>
    /// Public helper that opens a text box with sample text at (300, 300) through the normal text
    /// path.
    /// </summary>
    public void DebugText()
    {
        _tool = ShapeKind.Text;
        UpdateOverlay();
        BeginText(new Point(300, 300));
        EditBox.Text = "teste";
        UpdateOverlay();
    }

    /// <summary>
    /// Public helper that sets a selection 60% of the image on each axis, at (100, 100) or against
    /// the bottom-right corner, and activates the arrow tool.
    /// </summary>
    public void DebugSelect(bool edge)
    {
        var w = _iw * 0.6;
        var h = _ih * 0.6;
        var left = edge ? _iw - w : 100;
        var top = edge ? _ih - h : 100;
        _sel = new Rect(left, top, w, h);
        _lineStyle = LineStyle.Head;
        _tool = ShapeKind.Line;
        UpdateOverlay();
        UpdateLupa();
    }

    // ------------------------------------------------------------------- teclado

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are off while the text or number editor is taking the keys.
        if (_finished || _editingText || _pendingNum is not null) return;
        var k = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+teclas chegam como System
        // With a popup open, Enter or Esc only closes it and goes no further.
        if ((ListOpen || PickOpen) && k is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            ArrowList.Visibility = Visibility.Collapsed;
            ClosePicker();
            UpdateOverlay();
            return;
        }
        // Shift on its own switches between hex and RGB on the first press; key repeats are
        // ignored.
        if (k is Key.LeftShift or Key.RightShift)     // Shift alterna Hex / RGB
        {
            if (!e.IsRepeat)
            {
                _colorRgb = !_colorRgb;
                UpdateLupa();
            }
            return;
        }
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var arrows = k is Key.Left or Key.Up or Key.Right or Key.Down;
        if (e.IsRepeat && !arrows) return;        // só as setas repetem segurando a tecla
        if (k == Key.F1)
        {
            e.Handled = true;
            HelpPanel.Visibility = HelpPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            UpdateOverlay();
            return;
        }
        if (k == Key.Escape && HelpPanel.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            HelpPanel.Visibility = Visibility.Collapsed;
            UpdateOverlay();
            return;
        }
        // No editor de imagem a área é a imagem inteira: mover a seleção, reusar áreas,
        // o histórico e Ctrl+A ficam bloqueados.
        if (_editor && (arrows || k is Key.R or Key.OemComma or Key.OemPeriod || (k == Key.A && ctrl)))
        {
            e.Handled = true;
            return;
        }
        // Cases that end in break refresh the overlay and magnifier below; cases that return skip
        // that refresh.
        switch (k)
        {
            case Key.Tab:
                e.Handled = true;
                _lineStyle = NextLine(_lineStyle);
                break;
            case Key.Enter:
                e.Handled = true;
                Finish(SnipAction.Copy);
                return;
            case Key.Escape:
                e.Handled = true;
                Finish(SnipAction.Cancel);
                return;
            case Key.Left:
                e.Handled = true;
                MoveSelection(-1, 0, ctrl, shift);
                break;
            case Key.Up:
                e.Handled = true;
                MoveSelection(0, -1, ctrl, shift);
                break;
            case Key.Right:
                e.Handled = true;
                MoveSelection(1, 0, ctrl, shift);
                break;
            case Key.Down:
                e.Handled = true;
                MoveSelection(0, 1, ctrl, shift);
                break;
            case Key.D1:
            case Key.NumPad1:
                e.Handled = true;
                ActiveW -= 1;
                break;
            case Key.D2:
            case Key.NumPad2:
                e.Handled = true;
                ActiveW += 1;
                break;
            case Key.A:
                e.Handled = true;
                if (ctrl)
                {
                    SelectScreen();
                    break;
                }
                // Without Ctrl, A nudges the cursor one pixel left, just as W, S and D nudge it
                // up, down and right.
                NudgeCursor(-1, 0);
                return;
            case Key.C:
                e.Handled = true;
                if (ctrl)
                {
                    Finish(SnipAction.Copy);
                    return;
                }
                CopyColorUnderCursor();
                break;
            case Key.D:
                // Ctrl+D, Ctrl+R and Ctrl+W are left unhandled.
                if (ctrl) return;
                e.Handled = true;
                NudgeCursor(1, 0);
                return;
            case Key.R:
                if (ctrl) return;
                e.Handled = true;
                ReuseArea(shift);
                break;
            case Key.S:
                e.Handled = true;
                if (ctrl)
                {
                    // Ctrl+Shift+S quick-saves and Ctrl+S saves; plain S nudges the cursor down.
                    Finish(shift ? SnipAction.QuickSave : SnipAction.Save);
                    return;
                }
                NudgeCursor(0, 1);
                return;
            case Key.T:
                if (!ctrl) return;
                e.Handled = true;
                Finish(SnipAction.Pin);
                return;
            case Key.W:
                if (ctrl) return;
                e.Handled = true;
                NudgeCursor(0, -1);
                return;
            case Key.Y:
                if (!ctrl) return;
                e.Handled = true;
                Redo();
                break;
            case Key.Z:
                if (!ctrl) return;
                e.Handled = true;
                // Ctrl+Shift+Z redoes, like Ctrl+Y.
                if (shift) Redo();
                else Undo();
                break;
            case Key.OemComma:
                e.Handled = true;
                Replay(-1);
                break;
            case Key.OemPeriod:
                e.Handled = true;
                Replay(1);
                break;
            default:
                return;
        }
        UpdateOverlay();
        UpdateLupa();
    }

    /// <summary>Teclas de dentro do editor de texto: Enter confirma, Shift+Enter quebra a
    /// linha, Esc descarta o texto.</summary>
    private void OnEditKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            CommitText();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndText();
            UpdateOverlay();
        }
    }

    // ------------------------------------------------------------------- barra

    private void OnToolClick(object sender, RoutedEventArgs e)
    {
        // Clicking the active tool turns it off and returns to selection mode.
        var t = _toolButtons.First(x => ReferenceEquals(x.Item1, sender)).Item2;
        _tool = _tool == t ? null : t;
        UpdateOverlay();
    }

    /// <summary>
    /// The button handlers refresh the overlay because Undo and Redo only redraw the shapes.
    /// </summary>
    private void OnUndoClick(object sender, RoutedEventArgs e) { Undo(); UpdateOverlay(); }
    private void OnRedoClick(object sender, RoutedEventArgs e) { Redo(); UpdateOverlay(); }
    /// <summary>
    /// Toolbar actions go through Finish, just like the shortcuts.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Finish(SnipAction.Cancel);
    private void OnPinClick(object sender, RoutedEventArgs e) => Finish(SnipAction.Pin);
    private void OnSaveClick(object sender, RoutedEventArgs e) => Finish(SnipAction.Save);
    private void OnCopyClick(object sender, RoutedEventArgs e) => Finish(SnipAction.Copy);

    /// <summary>
    /// Grip of the text box being dragged, if any.
    /// </summary>
    private enum EdDrag
    {
        None,
        Move,
        Size,
    }

    /// <summary>
    /// Fill of shapes and text: none, the stroke colour, or a colour of its own.
    /// </summary>
    private enum FillMode
    {
        None,
        Same,
        Custom,
    }

    /// <summary>
    /// Line models. Origin has a name, icon and arrow mapping, but LineModels does not list it.
    /// </summary>
    private enum LineStyle
    {
        Plain,
        Head,
        Big,
        Outline,
        Double,
        Numbered,
        Origin,
        Taper,
        Wedge,
    }

    /// <summary>
    /// Layout of the Win32 POINT filled by GetCursorPos: two 32-bit integers.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
