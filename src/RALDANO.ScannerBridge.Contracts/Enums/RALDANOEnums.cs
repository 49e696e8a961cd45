namespace RALDANO.ScannerBridge.Contracts.Enums;

/// <summary>The commands a client sends to the scanner host.</summary>
public enum RALDANOCommandType
{
    GetSources,
    GetCapabilities,
    GetStatus,
    OpenSource,
    CloseSource,
    Scan,
    CancelScan,
    GetVersion,
    EnableAutoScan,
    DisableAutoScan,
    GetAutoScannedImages
}

/// <summary>Color is what the scan services produce; FullColor is the same 24-bit mode as some drivers name it.</summary>
public enum RALDANOColorMode
{
    BlackAndWhite,
    Grayscale,
    Color,
    FullColor
}

public enum RALDANODuplexMode
{
    Simplex,
    Duplex,
    DuplexShortEdge
}

public enum RALDANOPaperSource
{
    Auto,
    Flatbed,
    Feeder
}

public enum RALDANOImageFormat
{
    Png,
    Jpeg,
    Tiff,
    Bmp
}

/// <summary>Unknown is the "not specified" option; Auto lets the scanner detect the size.</summary>
public enum RALDANOPageSize
{
    Unknown,
    Auto,
    Letter,
    Legal,
    A3,
    A4,
    A5,
    A6,
    B4,
    B5,
    IdCard
}

public enum RALDANOBarcodeFilterLevel
{
    None,
    Low,
    Normal,
    Medium,
    High,
    VeryHigh
}

public enum RALDANOTransferMode
{
    Native,
    Buffered,
    File
}

public enum RALDANOScanStatus
{
    Idle,
    Ready,
    Scanning,
    Completed,
    Failed
}
