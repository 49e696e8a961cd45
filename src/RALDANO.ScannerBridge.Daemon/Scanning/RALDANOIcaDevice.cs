namespace RALDANO.ScannerBridge.Daemon.Scanning;

/// <summary>A scanner as the shim's device list reports it.</summary>
internal sealed record RALDANOIcaDevice(
    string Id,
    string Name,
    int UsbVendorId,
    int UsbProductId,
    string? Serial,
    string? ModuleVersion);

/// <summary>The open scanner's capabilities as the shim reports them.</summary>
internal sealed class RALDANOIcaCapabilities
{
    public bool IsFeeder { get; set; }
    public double WidthInches { get; set; }
    public double HeightInches { get; set; }
    public List<int> Resolutions { get; set; } = new();
    public bool SupportsDuplex { get; set; }
    public List<string>? VendorFeatures { get; set; }
}

/// <summary>A scan's result from the shim: the page files written, and the error that ended it, if any.</summary>
internal sealed record RALDANOScanOutcome(List<string> Pages, string? Error)
{
    public List<string> Pages { get; init; } = Pages ?? new List<string>();
}
