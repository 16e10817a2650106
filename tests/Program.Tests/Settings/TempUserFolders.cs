namespace TaldeBex.Tests.Settings;

/// <summary>
/// Aponta as pastas do usuário (em Linux, ApplicationData = XDG_CONFIG_HOME e
/// LocalApplicationData = XDG_DATA_HOME) para pastas temporárias novas e as devolve no fim.
/// </summary>
public sealed class TempUserFolders : IDisposable
{
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Config { get; } = Directory.CreateTempSubdirectory("cfg").FullName;
    public string Data { get; } = Directory.CreateTempSubdirectory("data").FullName;

    public TempUserFolders()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
    }
}
