using System.Windows.Media;

namespace OpenPrintManager.Core;

/// <summary>Stroke colours that <see cref="Settings.CorTraco"/> picks from.</summary>
public static class Palette
{
    /// <summary>
    /// Settings.CorTraco stores a position in this array, so reordering or inserting entries
    /// changes colours users have already saved.
    /// </summary>
    public static readonly Color[] Cores =
    {
        Colors.Red,
        Color.FromRgb(0xF5, 0xA0, 0x14),
        Color.FromRgb(0xFA, 0xDC, 0x1E),
        Color.FromRgb(0x28, 0xAA, 0x46),
        Color.FromRgb(0x28, 0x78, 0xE6),
        Color.FromRgb(0x96, 0x3C, 0xC8),
        Color.FromRgb(0x14, 0x14, 0x14),
        Colors.White,
    };
}
