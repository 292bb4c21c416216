/*
 * Copies the whole virtual desktop into a 32-bit ARGB bitmap, converts it to a WPF BitmapSource
 * and returns it with the desktop origin and the visible top-level window rectangles. The
 * rectangles are shifted into image coordinates by subtracting that origin. Hidden, minimized and
 * DWM-cloaked windows are skipped, and the enumeration order is kept.
 */
using System.Runtime.InteropServices;
using System.Windows;
using OpenPrintManager.Core;
using DDrawing = System.Drawing;

namespace OpenPrintManager.Capture;

/// <summary>Congela todos os monitores e lista as janelas visíveis para a seleção com um clique.</summary>
public static class ScreenCapture
{
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>Captura a área de trabalho virtual; lança exceção se falhar.</summary>
    public static Captured Grab(bool copy)
    {
        // Left and Top can be negative when a monitor sits left of or above the primary one, so
        // image pixel 0 is not screen pixel 0.
        var vs = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bmp = new DDrawing.Bitmap(vs.Width, vs.Height, DDrawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = DDrawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size, DDrawing.CopyPixelOperation.SourceCopy);
        return new Captured
        {
            Image = ImageUtil.ToBitmapSource(bmp),
            OriginX = vs.Left,
            OriginY = vs.Top,
            Windows = VisibleWindows(vs.Left, vs.Top),
            Copy = copy,
        };
    }

    /// <summary>Janelas de nível superior visíveis (EnumWindows já vem da frente para trás).</summary>
    private static List<Rect> VisibleWindows(int ox, int oy)
    {
        var list = new List<Rect>();
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            // Cloaking is only checked when the call succeeds (returns 0); on failure the window
            // is kept.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            // Extended frame bounds come first; if that call fails, GetWindowRect is used, and if
            // both fail the window is skipped.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0
                && !GetWindowRect(h, out r)) return true;
            // Empty rectangles are dropped. With origin Left -1920, a window at screen x -1900
            // lands at image x 20.
            if (r.Right > r.Left && r.Bottom > r.Top)
                list.Add(new Rect(r.Left - ox, r.Top - oy, r.Right - r.Left, r.Bottom - r.Top));
            // Returning true keeps the enumeration going.
            return true;
        }, IntPtr.Zero);
        return list;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);
}
