using OpenPrintManager.Core;
using Xunit;

namespace OpenPrintManager.Tests;

public class HotkeysTests
{
    [Theory]
    [InlineData("Ctrl+Shift+A", Hotkeys.ModControl | Hotkeys.ModShift, 0x41u)]
    [InlineData(" alt + win + 7 ", Hotkeys.ModAlt | Hotkeys.ModWin, 0x37u)]
    [InlineData("Print", 0u, 0x2Cu)]
    [InlineData("Shift+Imprimir", Hotkeys.ModShift, 0x2Cu)]
    [InlineData("PgDn", 0u, 0x22u)]
    [InlineData("KeyQ", 0u, 0x51u)]
    [InlineData("Digit5", 0u, 0x35u)]
    [InlineData("F1", 0u, 0x70u)]
    [InlineData("Ctrl+F24", Hotkeys.ModControl, 0x87u)]
    [InlineData("Numpad3", 0u, 0x63u)]
    public void TryParse_AcceptsModifiersNamedKeysFunctionAndNumpadKeys(string text, uint mods, uint vk)
    {
        Assert.True(Hotkeys.TryParse(text, out uint m, out uint k));
        Assert.Equal(mods, m);
        Assert.Equal(vk, k);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("Ctrl+Shift")]
    [InlineData("A+B")]
    [InlineData("F25")]
    [InlineData("F0")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl++A")]
    public void TryParse_RefusesMalformedGestures(string? text)
    {
        Assert.False(Hotkeys.TryParse(text, out _, out _));
    }
}
