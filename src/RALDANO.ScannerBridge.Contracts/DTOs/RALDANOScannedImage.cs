using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs;

/// <summary>One scanned page. SpooledFilePath is where its file waits until its data is sent.</summary>
public class RALDANOScannedImage
{
    public int PageNumber { get; set; }
    public int SheetNumber { get; set; }
    /// <summary>1 for the front, 2 for the back.</summary>
    public int Side { get; set; }
    public RALDANOImageFormat Format { get; set; }
    public string MimeType { get; set; } = string.Empty;
    public int Resolution { get; set; }
    public RALDANOColorMode ColorMode { get; set; }
    public int BitDepth { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSizeBytes { get; set; }
    public string Base64Data { get; set; } = string.Empty;
    public string? OcrText { get; set; }
    public List<RALDANOBarcodeResult> Barcodes { get; set; } = new();
    public string? SpooledFilePath { get; set; }
}

public class RALDANOBarcodeResult
{
    public string Text { get; set; } = string.Empty;
    public string BarcodeType { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public bool IsAamva { get; set; }
    /// <summary>The parsed AAMVA driver's licence as JSON, when IsAamva.</summary>
    public string? ParsedData { get; set; }
}
