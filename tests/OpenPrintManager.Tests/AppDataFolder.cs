using Xunit;

namespace OpenPrintManager.Tests;

/// <summary>Points the application-data folder (XDG_CONFIG_HOME on Linux) at a fresh temp folder.</summary>
public abstract class AppDataFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("opm-tests").FullName;
    private readonly string? _before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    protected AppDataFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before);
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection;
