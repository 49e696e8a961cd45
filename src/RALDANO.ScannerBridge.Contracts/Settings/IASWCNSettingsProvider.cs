namespace RALDANO.ScannerBridge.Contracts.Settings;

/// <summary>Reads and saves the daemon's settings.</summary>
public interface IASWCNSettingsProvider
{
    string StoragePath { get; }
    RALDANODaemonSettings Get();
    /// <summary>Saves the settings and returns what was saved.</summary>
    RALDANODaemonSettings Save(RALDANODaemonSettings incoming);
}
