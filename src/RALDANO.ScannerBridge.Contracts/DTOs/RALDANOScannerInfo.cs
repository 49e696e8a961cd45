/*
 * Describes scanners in three parts: a scanner's identity and hardware, what one source supports,
 * and its live state. RALDANOScanResponse carries them as AvailableSources, Capabilities and
 * ScannerStatus. Strings that must be present default to empty, and optional details are nullable.
 */
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs;

public class RALDANOScannerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// Only the serial number and driver version may be null; name, manufacturer and model are at
    /// least empty strings.
    /// </summary>
    public string? SerialNumber { get; set; }
    public string? DriverVersion { get; set; }
    public bool IsOnline { get; set; }
    public bool HasFeeder { get; set; }
    public bool HasFlatbed { get; set; }
    public bool SupportsDuplex { get; set; }
}

public class RALDANOScannerCapabilities
{
    /// <summary>
    /// Names the source these capabilities belong to, matching the SourceName a command is sent
    /// with.
    /// </summary>
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// The list of discrete resolutions and the min/max range are separate fields; nothing here
    /// keeps them consistent.
    /// </summary>
    public List<int> SupportedResolutions { get; set; } = new();
    public int MinResolution { get; set; }
    public int MaxResolution { get; set; }
    public List<RALDANOColorMode> SupportedColorModes { get; set; } = new();
    public List<RALDANODuplexMode> SupportedDuplexModes { get; set; } = new();
    public List<RALDANOPageSize> SupportedPageSizes { get; set; } = new();
    public List<RALDANOImageFormat> SupportedImageFormats { get; set; } = new();
    public List<string> SupportedOcrLanguages { get; set; } = new();
    public bool SupportsFeeder { get; set; }
    public bool SupportsFlatbed { get; set; }
    public bool SupportsDuplex { get; set; }
    /// <summary>
    /// Sizes are in inches, unlike resolutions, which are plain integers.
    /// </summary>
    public double MaxWidthInches { get; set; }
    public double MaxHeightInches { get; set; }
    public bool SupportsAutoDeskew { get; set; }
    public bool SupportsAutoCrop { get; set; }
    public bool SupportsAutoRotate { get; set; }
    public bool SupportsBlankPageRemoval { get; set; }
}

/// <summary>
/// A snapshot of the scanner's state flags; CurrentStatus uses the same enum as
/// RALDANOScanResponse.Status.
/// </summary>
public class RALDANOScannerStatus
{
    public bool IsInitialized { get; set; }
    public bool IsOnline { get; set; }
    public bool IsReady { get; set; }
    public bool IsSourceOpen { get; set; }
    public string? CurrentSourceName { get; set; }
    public bool IsPaperLoaded { get; set; }
    public bool IsScanning { get; set; }
    public bool IsBusy { get; set; }
    public bool AutoScanEnabled { get; set; }
    public bool OCREnabled { get; set; }
    public bool DesktopAppConnected { get; set; }
    public RALDANOScanStatus CurrentStatus { get; set; }
}
