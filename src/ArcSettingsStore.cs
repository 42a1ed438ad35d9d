using System.Text.Json;

namespace ZenvaLix.Desktop;

/// <summary>What this cash desk keeps between runs. Never a password.</summary>
public sealed record ArcSettings
{
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public string Login { get; init; } = "torbezo_sync";
    public bool StartWithWindows { get; init; }
    public string PrinterTarget { get; init; } = "";
    public string PulseProfileId { get; init; } = "escpos-pin2";
    public string PulseCustomHex { get; init; } = "";
    public string PulseDirectTarget { get; init; } = "";
    public int IdCaja { get; init; }
    public string? ConfirmedPulseTarget { get; init; }
    public string? ConfirmedPulseCommandHex { get; init; }
    public string? ConfirmedPulseDestination { get; init; }
    public int ConfirmedPulseIdCaja { get; init; }
    public string? ConfirmedPulseDirect { get; init; }
    public bool CheckUpdatesOnStartup { get; init; } = true;
    public string UpdateCatalogUrl { get; init; } = "";
}

/// <summary>settings.json in %LOCALAPPDATA%\ZenvaLix, or the path given.</summary>
public sealed class ArcSettingsStore
{
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvaLix");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public ArcSettingsStore() : this(Path.Combine(DefaultDirectory, "settings.json")) { }

    public ArcSettingsStore(string path) => _path = path;

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public ArcSettings Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<ArcSettings>(File.ReadAllText(_path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>Written to a temporary file and moved into place, so a crash never leaves half a file.</summary>
    public void Save(ArcSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, _path, true);
    }
}
