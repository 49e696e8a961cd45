/*
 * Logging options and scan defaults, each starting from the value set here until a stored file
 * replaces it.
 */
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.Settings;

/// <summary>The daemon's editable settings: logging, and the scan defaults offered to clients.</summary>
public class RALDANODaemonSettings
{
    /// <summary>
    /// Kept as a name; the settings store applies it only when it parses as a Serilog level,
    /// ignoring case.
    /// </summary>
    public string LogLevel { get; set; } = "Information";
    public bool EnableLogging { get; set; }
    public string LogDirectory { get; set; } = string.Empty;
    public int LogRetainDays { get; set; } = 7;
    public int DefaultResolution { get; set; } = 300;
    public RALDANOColorMode DefaultColorMode { get; set; } = RALDANOColorMode.Color;
    public RALDANOPageSize DefaultPageSize { get; set; } = RALDANOPageSize.Auto;
    public RALDANOImageFormat DefaultImageFormat { get; set; } = RALDANOImageFormat.Png;
}
