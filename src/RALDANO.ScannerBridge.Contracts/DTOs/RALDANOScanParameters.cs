using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs;

/// <summary>
/// Settings for one scan. The defaults are 300 dpi, Color, Simplex, Auto paper source, Png, Auto
/// page, JPEG quality 90 and File transfer.
/// </summary>
public class RALDANOScanParameters
{
    public int Resolution { get; set; } = 300;
    public RALDANOColorMode ColorMode { get; set; } = RALDANOColorMode.Color;
    public RALDANODuplexMode DuplexMode { get; set; } = RALDANODuplexMode.Simplex;
    public RALDANOPaperSource PaperSource { get; set; } = RALDANOPaperSource.Auto;
    public RALDANOImageFormat ImageFormat { get; set; } = RALDANOImageFormat.Png;
    public RALDANOPageSize PageSize { get; set; } = RALDANOPageSize.Auto;
    public int JpegQuality { get; set; } = 90;
    public RALDANOTransferMode TransferMode { get; set; } = RALDANOTransferMode.File;
    public bool AutoRotate { get; set; }
    public bool AutoDeskew { get; set; }
    public bool AutoCrop { get; set; }
    public bool OCREnabled { get; set; }
    public bool BarcodeReadingEnabled { get; set; }
    public RALDANOBarcodeFilterLevel BarcodeFilterLevel { get; set; }
    /// <summary>Zero or below means no timeout of the caller's own.</summary>
    public int RequestTimeoutSeconds { get; set; }
    /// <summary>Zero or below means no limit.</summary>
    public int MaxPages { get; set; }
}
