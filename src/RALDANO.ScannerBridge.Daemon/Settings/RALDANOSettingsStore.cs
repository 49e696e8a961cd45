using System.Text.Json;
using System.Text.Json.Serialization;
using RALDANO.ScannerBridge.Contracts.Settings;
using Serilog.Core;
using Serilog.Events;

namespace RALDANO.ScannerBridge.Daemon.Settings;

/// <summary>
/// The daemon's settings as JSON in settings.json, in the folder the licence uses. A missing or
/// unreadable file gives the defaults. LogLevel applies as soon as it is saved; the file logging
/// fields at the next start.
/// </summary>
public sealed class RALDANOSettingsStore : IASWCNSettingsProvider
{
    // Created when missing, so that the licence, read later from the same folder, finds it too.
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ScanWebConnect");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly LoggingLevelSwitch _levelSwitch;
    private readonly object _gate = new();

    public RALDANOSettingsStore(LoggingLevelSwitch levelSwitch) => _levelSwitch = levelSwitch;

    public string StoragePath => FilePath;

    /// <summary>The settings on disk, read before the host (and its logging) exists.</summary>
    public static RALDANODaemonSettings ReadForStartup()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<RALDANODaemonSettings>(File.ReadAllText(FilePath), Json) ?? Defaults();
        }
        catch (Exception)
        {
            // An unreadable file gives the defaults, as a missing one does.
        }

        return Defaults();
    }

    public RALDANODaemonSettings Get()
    {
        lock (_gate)
            return ReadForStartup();
    }

    public RALDANODaemonSettings Save(RALDANODaemonSettings incoming)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(incoming, Json));
        }

        if (Enum.TryParse<LogEventLevel>(incoming.LogLevel, ignoreCase: true, out var level))
            _levelSwitch.MinimumLevel = level;

        return incoming;
    }

    private static RALDANODaemonSettings Defaults() => new() { LogDirectory = Path.Combine(Folder, "Logs") };
}
