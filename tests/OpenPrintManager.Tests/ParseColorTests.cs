using Xunit;

namespace OpenPrintManager.Tests;

/// <summary>Colar texto de cor vira um cartão de cor: AppController.ParseColor decide.</summary>
public class ParseColorTests
{
    [Theory]
    [InlineData("#1E7FFF", 0x1E, 0x7F, 0xFF)]
    [InlineData("  #f80\n", 0xFF, 0x88, 0x00)]
    [InlineData("30, 127, 255", 30, 127, 255)]
    [InlineData("30 127 255", 30, 127, 255)]
    [InlineData("0.5, 1, 0", 127, 255, 0)]
    [InlineData("0, 0, 1", 0, 0, 1)]
    public void ParseColor_ReadsHexIntegersAndFractions(string text, int r, int g, int b)
    {
        Assert.Equal(((byte)r, (byte)g, (byte)b), AppController.ParseColor(text));
    }

    [Theory]
    [InlineData("#12345")]
    [InlineData("#GGHHII")]
    [InlineData("256, 0, 0")]
    [InlineData("-1, 0, 0")]
    [InlineData("0.5, 128, 0")]
    [InlineData("10, 20")]
    [InlineData("10, 20, 30, 40")]
    [InlineData("vermelho")]
    public void ParseColor_RefusesBadLengthsRangesMixesAndWords(string text)
    {
        Assert.Null(AppController.ParseColor(text));
    }
}
