using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs;

/// <summary>
/// The scanner host's answer to a command. A chunked answer sets ImageCount and sends its pages as
/// raw chunks instead of in Images.
/// </summary>
public class RALDANOScanResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public RALDANOScanStatus Status { get; set; }
    public List<RALDANOScannedImage> Images { get; set; } = new();
    public int ImageCount { get; set; }
    public long ElapsedMs { get; set; }
    public List<RALDANOScannerInfo>? AvailableSources { get; set; }
    public RALDANOScannerCapabilities? Capabilities { get; set; }
    public RALDANOScannerStatus? ScannerStatus { get; set; }
    public RALDANOVersionInfo? Version { get; set; }
}

public class RALDANOVersionInfo
{
    public string? DesktopVersion { get; set; }
}
