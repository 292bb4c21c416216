/*
 * Moves pixels between GDI+ bitmaps and WPF BitmapSource by copying raw 32-bit BGRA rows. Writes
 * images to a file or the clipboard, choosing the format from Settings or the file extension. Also
 * parses color strings and draws generated images, a color card and a text block, with GDI+. The
 * results are converted into frozen BitmapSources. SplitLines, TextSize, Wrap and DrawText all use
 * the same pixel-sized font and a fixed line height of 1.25 × size. This keeps the measured bitmap
 * size matching what is drawn.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using DDrawing = System.Drawing;
using DText = System.Drawing.Text;
using DD2 = System.Drawing.Drawing2D;
using WClipboard = System.Windows.Clipboard;
using WMedia = System.Windows.Media;
using WImaging = System.Windows.Media.Imaging;

namespace OpenPrintManager.Core;

/// <summary>Image helpers: System.Drawing <-> WPF BitmapSource, save/copy, color cards and texts.</summary>
public static class ImageUtil
{
    private const string FontFamilyName = "Segoe UI";

    /// <summary>System.Drawing.Bitmap -> WPF BitmapSource (frozen).</summary>
    public static WImaging.BitmapSource ToBitmapSource(DDrawing.Bitmap bmp)
    {
        DDrawing.Bitmap src = bmp;
        DDrawing.Bitmap? converted = null;
        // Other pixel formats are first drawn onto a 32bppArgb copy, so the row copy below always
        // reads 4 bytes per pixel.
        if (bmp.PixelFormat != PixelFormat.Format32bppArgb)
        {
            converted = new DDrawing.Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
            using var g = DDrawing.Graphics.FromImage(converted);
            g.DrawImageUnscaled(bmp, 0, 0);
            src = converted;
        }
        try
        {
            int w = src.Width, h = src.Height;
            // The WPF buffer is tightly packed at w*4 bytes per row. GDI's bd.Stride can differ,
            // so rows are copied one by one with each side's own stride.
            int stride = w * 4;
            var data = new byte[stride * h];
            var rect = new DDrawing.Rectangle(0, 0, w, h);
            var bd = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(IntPtr.Add(bd.Scan0, y * bd.Stride), data, y * stride, stride);
            }
            finally { src.UnlockBits(bd); }
            // GDI's 32bppArgb is stored in memory as B, G, R, A, which matches WPF Bgra32 byte for
            // byte. The DPI is fixed at 96 whatever the source's DPI.
            var bs = WImaging.BitmapSource.Create(w, h, 96, 96, WMedia.PixelFormats.Bgra32, null, data, stride);
            bs.Freeze();
            return bs;
        }
        finally { converted?.Dispose(); }
    }

    /// <summary>WPF BitmapSource -> owned System.Drawing.Bitmap (caller disposes).</summary>
    public static DDrawing.Bitmap ToBitmap(WImaging.BitmapSource source)
    {
        // Any other format is converted to Bgra32 so that CopyPixels yields 4 bytes per pixel in
        // GDI's ARGB byte order.
        var bs = source.Format == WMedia.PixelFormats.Bgra32
            ? source
            : new WImaging.FormatConvertedBitmap(source, WMedia.PixelFormats.Bgra32, null, 0);
        int w = bs.PixelWidth, h = bs.PixelHeight, stride = w * 4;
        var data = new byte[stride * h];
        bs.CopyPixels(data, stride, 0);
        var bmp = new DDrawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
        var rect = new DDrawing.Rectangle(0, 0, w, h);
        var bd = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data, y * stride, IntPtr.Add(bd.Scan0, y * bd.Stride), stride);
        }
        finally { bmp.UnlockBits(bd); }
        return bmp;
    }

    /// <summary>Current timestamp in the "yyyyMMdd_HHmmss" naming convention.</summary>
    public static string Timestamp() => DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

    /// <summary>Clipboard copy with retry loop (OpenClipboard can return E_FAIL if clipboard is held).</summary>
    public static bool CopyToClipboard(WImaging.BitmapSource img, out string err)
    {
        Exception? last = null;
        // Up to 10 attempts with 60 ms between them, so a busy clipboard can block the calling
        // thread for about 600 ms. Only COMException is retried; other exceptions propagate.
        for (int i = 0; i < 10; i++)
        {
            try { WClipboard.SetImage(img); err = string.Empty; return true; }
            catch (COMException ex) { last = ex; System.Threading.Thread.Sleep(60); }
        }
        err = last?.Message ?? "Falha desconhecida ao copiar.";
        return false;
    }

    /// <summary>Save dialog. Returns the path actually written, or null if canceled.</summary>
    public static string? SaveDialog(WImaging.BitmapSource img, Settings st)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Salvar imagem",
            FileName = st.Prefixo + "_" + Timestamp() + "." + ExtOf(st),
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|BMP (*.bmp)|*.bmp",
            FilterIndex = Math.Min(st.Formato, 2) + 1,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (Directory.Exists(st.PastaSaida)) dlg.InitialDirectory = st.PastaSaida;
        if (dlg.ShowDialog() != true) return null;
        // The encoder follows the extension of the name the user picked, not the selected filter.
        // Write errors propagate to the caller.
        WriteImage(img, dlg.FileName, st);
        return dlg.FileName;
    }

    /// <summary>Quick save into configured folder (or Desktop if empty). Returns the saved path.</summary>
    public static string QuickSave(WImaging.BitmapSource img, Settings st)
    {
        // An empty PastaSaida falls back to the desktop.
        string dir = st.PastaSaida.Length > 0 ? st.PastaSaida : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, st.Prefixo + "_" + Timestamp() + "." + ExtOf(st));
        WriteImage(img, path, st);
        return path;
    }

    /// <summary>Encodes and saves an image to path, choosing the encoder from the file extension.</summary>
    public static void WriteImage(WImaging.BitmapSource img, string path, Settings st)
    {
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        WImaging.BitmapEncoder enc;
        // JPEG has no alpha channel, so the image is converted to Bgr32 first. Qualidade is
        // truncated and clamped, so 150 becomes 100 and 0 becomes 1.
        if (ext == "jpg" || ext == "jpeg")
        {
            var conv = new WImaging.FormatConvertedBitmap(img, WMedia.PixelFormats.Bgr32, null, 0);
            var j = new WImaging.JpegBitmapEncoder { QualityLevel = Math.Clamp((int)st.Qualidade, 1, 100) };
            j.Frames.Add(WImaging.BitmapFrame.Create(conv));
            enc = j;
        }
        else if (ext == "bmp")
        {
            var b = new WImaging.BmpBitmapEncoder();
            b.Frames.Add(WImaging.BitmapFrame.Create(img));
            enc = b;
        }
        else
        {
            // Any other extension, including none, is written as PNG.
            var p = new WImaging.PngBitmapEncoder();
            p.Frames.Add(WImaging.BitmapFrame.Create(img));
            enc = p;
        }
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        enc.Save(fs);
    }

    /// <summary>
    /// Formato wraps modulo 3: 0 is png, 1 is jpg, 2 is bmp, 4 is jpg again.
    /// </summary>
    public static string ExtOf(Settings st) => new[] { "png", "jpg", "bmp" }[st.Formato % 3];

    /// <summary>Parses a hex or float-series RGB color string ("#RRGGBB", "r,g,b" in 0–255/0–1, "r g b").
    /// Unparseable input yields false and leaves the out param as black.</summary>
    public static bool TryParseColor(string s, out WMedia.Color color)
    {
        color = WMedia.Color.FromRgb(0, 0, 0);
        string t = (s ?? string.Empty).Trim();
        if (t.StartsWith("#", StringComparison.Ordinal))
        {
            t = t.Substring(1);
            // Short form is expanded: "#abc" becomes "aabbcc". After the expansion only 6 hex
            // digits are accepted.
            if (t.Length == 3) t = new string(new[] { t[0], t[0], t[1], t[1], t[2], t[2] });
            if (t.Length != 6) return false;
            if (!int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n)) return false;
            // The top byte is red, so "#ff8000" gives (255, 128, 0).
            color = WMedia.Color.FromRgb((byte)(n >> 16), (byte)((n >> 8) & 255), (byte)(n & 255));
            return true;
        }
        var parts = new List<string>();
        // Commas and whitespace both separate values, and the empty pieces from leading or
        // trailing separators are dropped.
        foreach (var p in System.Text.RegularExpressions.Regex.Split(t, @"[,\s]+"))
            if (p.Length > 0) parts.Add(p);
        if (parts.Count != 3) return false;
        var nums = new float[3];
        for (int i = 0; i < 3; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i])) return false;
        // anyFlt and allWhole are exact opposites: one is set whenever a value has a fractional
        // part, the other is cleared.
        bool allUnit = true, anyFlt = false, allByte = true, allWhole = true;
        for (int i = 0; i < 3; i++)
        {
            if (nums[i] < 0f || nums[i] > 1f) allUnit = false;
            if (nums[i] != MathF.Truncate(nums[i])) anyFlt = true;
            if (nums[i] < 0f || nums[i] > 255f) allByte = false;
            if (nums[i] != MathF.Truncate(nums[i])) allWhole = false;
        }
        // The 0–1 form needs at least one fractional value. "0.5, 1, 0" gives (127, 255, 0)
        // because the product is truncated, while "1,1,1" falls through and is read as bytes (1,
        // 1, 1).
        if (allUnit && anyFlt)
        {
            color = WMedia.Color.FromRgb((byte)(nums[0] * 255), (byte)(nums[1] * 255), (byte)(nums[2] * 255));
            return true;
        }
        // Whole numbers from 0 to 255 are taken as bytes. Mixed input such as "0.5, 2, 3" fits
        // neither rule and fails, with the color left black.
        if (allByte && allWhole)
        {
            color = WMedia.Color.FromRgb((byte)nums[0], (byte)nums[1], (byte)nums[2]);
            return true;
        }
        return false;
    }

    /// <summary>Renders a color swatch with its hex code as readable text (stored as a catalog item).</summary>
    public static WImaging.BitmapSource ColorCard(string hex, WMedia.Color rgb)
    {
        using var bmp = new DDrawing.Bitmap(170, 110, PixelFormat.Format32bppArgb);
        using (var g = DDrawing.Graphics.FromImage(bmp))
        {
            g.Clear(Gdi(rgb));
            // Rec. 601 luma decides the text color: yellow (255,255,0) gives about 226, so the
            // text is dark; blue (0,0,255) gives about 29, so the text is light.
            float luma = 0.299f * rgb.R + 0.587f * rgb.G + 0.114f * rgb.B;
            var textColor = luma > 140 ? DDrawing.Color.FromArgb(255, 20, 20, 20) : DDrawing.Color.FromArgb(255, 250, 250, 250);
            // The hex string is drawn at 22 px near the top, and the RGB line at 14 px below it on
            // the fixed 170×110 card.
            DrawText(g, hex, 14f, 12f, 22f, textColor);
            DrawText(g, string.Format(CultureInfo.InvariantCulture, "RGB {0}, {1}, {2}", rgb.R, rgb.G, rgb.B), 14f, 52f, 14f, textColor);
        }
        return ToBitmapSource(bmp);
    }

    /// <summary>Renders settings-defined text (size, margin, max width, colors) as an image.</summary>
    public static WImaging.BitmapSource TextImage(string s, Settings st)
    {
        float px = st.TextoTam;
        float margin = (float)st.TextoMargem;
        // Wrapping happens before measuring, so the bitmap size fits the wrapped lines. A
        // TextoLargura of 0 or less disables wrapping.
        string wrapped = Wrap(s, px, (float)st.TextoLargura);
        var (tw, th) = TextSize(wrapped, px);
        // The +1 covers the fractional part lost by the int cast. With a text width of 100.4 and a
        // margin of 10, w = (int)120.4 + 1 = 121.
        int w = (int)(tw + 2 * margin) + 1;
        int h = (int)(th + 2 * margin) + 1;
        using var bmp = new DDrawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = DDrawing.Graphics.FromImage(bmp))
        {
            g.Clear(Gdi(st.TextoFundo));
            DrawText(g, wrapped, margin, margin, px, Gdi(st.TextoCor));
        }
        return ToBitmapSource(bmp);
    }

    /// <summary>
    /// Alpha is forced to 255, so the card and text backgrounds are always opaque.
    /// </summary>
    private static DDrawing.Color Gdi(WMedia.Color c) => DDrawing.Color.FromArgb(255, c.R, c.G, c.B);

    /// <summary>
    /// Sizes are in pixels, not points. Callers dispose the font.
    /// </summary>
    private static DDrawing.Font MakeFont(float px) => new(FontFamilyName, px, DDrawing.GraphicsUnit.Pixel);

    private static List<string> SplitLines(string s)
    {
        var lines = new List<string>(s.Replace("\r\n", "\n").Split('\n'));
        // One trailing empty line is dropped, so "a\n" is one line and "" is none. A lone "\r" is
        // not treated as a break.
        if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static (float w, float h) TextSize(string s, float size)
    {
        float w = 0f, h = 0f;
        using var f = MakeFont(size);
        using var bmp = new DDrawing.Bitmap(1, 1);
        using var g = DDrawing.Graphics.FromImage(bmp);
        foreach (var line in SplitLines(s))
        {
            // GenericTypographic leaves out GDI+'s extra padding, and the huge layout box keeps
            // MeasureString from wrapping a line.
            float lw = g.MeasureString(line, f, new DDrawing.SizeF(100000f, 100000f), DDrawing.StringFormat.GenericTypographic).Width;
            if (lw > w) w = lw;
            h += size * 1.25f;
        }
        // Empty text still measures 4 px wide and one line high, so TextImage never creates a
        // zero-sized bitmap.
        return (Math.Max(w, 4f), Math.Max(h, size * 1.25f));
    }

    /// <summary>Word-wrap (greedy) to max width in px. maxW <= 0 keeps original text.</summary>
    private static string Wrap(string s, float size, float maxW)
    {
        if (maxW <= 0f) return s;
        var sb = new System.Text.StringBuilder();
        foreach (var raw in SplitLines(s))
        {
            string cur = string.Empty;
            // Words are split on single spaces only, so repeated spaces produce empty words that
            // are kept in the output.
            foreach (var word in raw.Split(' '))
            {
                string cand = cur.Length == 0 ? word : cur + " " + word;
                // The cur.Length check keeps a word longer than maxW on its own unbroken line.
                // Example: if "aa bb" measures 90 and "aa bb cc" measures 130 with maxW 100, the
                // result is "aa bb\ncc".
                if (cur.Length > 0 && TextSize(cand, size).w > maxW)
                {
                    sb.Append(cur).Append('\n');
                    cur = word;
                }
                else cur = cand;
            }
            sb.Append(cur).Append('\n');
        }
        // Only the final newline added by the loop needs removing, but TrimEnd also removes any
        // trailing empty lines from the input.
        return sb.ToString().TrimEnd('\n');
    }

    private static void DrawText(DDrawing.Graphics g, string s, float x, float y, float px, DDrawing.Color c)
    {
        // These modes stay set on the caller's Graphics after this returns.
        g.SmoothingMode = DD2.SmoothingMode.AntiAlias;
        g.TextRenderingHint = DText.TextRenderingHint.AntiAlias;
        using var f = MakeFont(px);
        using var b = new DDrawing.SolidBrush(c);
        float yy = y;
        foreach (var line in SplitLines(s))
        {
            g.DrawString(line, f, b, x, yy, DDrawing.StringFormat.GenericTypographic);
            // The line advance matches TextSize's 1.25 × size, so the drawn lines fill exactly the
            // measured height.
            yy += px * 1.25f;
        }
    }
}
