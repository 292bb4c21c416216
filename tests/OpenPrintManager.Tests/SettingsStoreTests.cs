using OpenPrintManager.Core;
using Xunit;

namespace OpenPrintManager.Tests;

[Collection("AppData")]
public class SettingsStoreTests : AppDataFolder
{
    [Fact]
    public void ConfigPath_DefaultsToConfigIniThenFollowsTheChosenFile()
    {
        Assert.Equal(Path.Combine(Root, "OpenPrintManager", "config.ini"), SettingsStore.ConfigPath());
        string chosen = Path.Combine(Root, "outro", "config.ini");
        SettingsStore.SetConfigPath(chosen);
        Assert.Equal(chosen, SettingsStore.ConfigPath());
    }

    [Fact]
    public void Log_WritesUpToTheChosenLevelOnly()
    {
        SettingsStore.Log(1, 0, "nivel zero");
        SettingsStore.Log(2, 1, "acima do nivel");
        SettingsStore.Log(0, 2, "nivel de mensagem zero");
        Assert.False(File.Exists(SettingsStore.LogPath()));

        SettingsStore.Log(1, 1, "erro");
        SettingsStore.Log(2, 2, "detalhe");
        string[] lines = File.ReadAllLines(SettingsStore.LogPath());
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" erro", lines[0]);
        Assert.EndsWith(" detalhe", lines[1]);
    }
}
