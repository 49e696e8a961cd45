/*
 * Defines the JSON shapes of TWAIN Direct commands and their answers. A request names a method,
 * carries the caller's command ID, and carries one flat params object whose fields are all
 * optional, so each method reads only what it needs. Task nests Actions, Streams, Sources and
 * PixelFormats, and every list may be null. A response carries results (session, scanners, image
 * blocks, metadata) and an open-ended Data dictionary.
 */
namespace RALDANO.ScannerBridge.Contracts.DTOs;

/// <summary>A TWAIN Direct command: its method, the caller's command ID and the method's params.</summary>
public class RALDANOTwainDirectRequest
{
    /// <summary>
    /// The response has its own CommandId and Method, by which a caller can pair an answer with its
    /// request.
    /// </summary>
    public string? CommandId { get; set; }
    public string? Method { get; set; }
    public RALDANOTwainDirectParams? Params { get; set; }
}

/// <summary>
/// The params of every method, as the page sends them: names and enum values are loose strings
/// that the handler maps, and a missing value takes the handler's default.
/// </summary>
public class RALDANOTwainDirectParams
{
    public string? SourceName { get; set; }
    public string? Scanner { get; set; }
    public RALDANOTwainDirectTask? Task { get; set; }
    /// <summary>
    /// Nullable, unlike RALDANOScanParameters.Resolution with its 300 default, so a missing value
    /// can be told apart from zero.
    /// </summary>
    public int? Resolution { get; set; }
    public string? ColorMode { get; set; }
    public string? DuplexMode { get; set; }
    public string? PageSize { get; set; }
    public string? OutputFormat { get; set; }
    public string? TransferMode { get; set; }
    public int? JpegQuality { get; set; }
    public bool? AutoRotate { get; set; }
    public bool? AutoDeskew { get; set; }
    public bool? AutoCrop { get; set; }
    public bool? OCREnabled { get; set; }
    public bool? BarcodeReadingEnabled { get; set; }
    public string? BarcodeFilterLevel { get; set; }
    /// <summary>
    /// RALDANOScanParameters has a field of the same name, where zero or below means no timeout of
    /// the caller's own.
    /// </summary>
    public int? RequestTimeoutSeconds { get; set; }
}

public class RALDANOTwainDirectTask
{
    public List<RALDANOTwainDirectAction>? Actions { get; set; }
}

public class RALDANOTwainDirectAction
{
    public List<RALDANOTwainDirectStream>? Streams { get; set; }
}

public class RALDANOTwainDirectStream
{
    public List<RALDANOTwainDirectSource>? Sources { get; set; }
}

public class RALDANOTwainDirectSource
{
    public string? Source { get; set; }
    public List<RALDANOTwainDirectPixelFormat>? PixelFormats { get; set; }
}

public class RALDANOTwainDirectPixelFormat
{
    public string? PixelFormat { get; set; }
    /// <summary>
    /// Not nullable, so a pixel format sent without a resolution reads as 0.
    /// </summary>
    public int Resolution { get; set; }
}

public class RALDANOTwainDirectResponse
{
    public string? CommandId { get; set; }
    public string? Method { get; set; }
    public RALDANOTwainDirectResults? Results { get; set; }
    /// <summary>
    /// Values are object?, so when System.Text.Json reads this dictionary, each value arrives as a
    /// JsonElement rather than a typed object.
    /// </summary>
    public Dictionary<string, object?>? Data { get; set; }
}

public class RALDANOTwainDirectResults
{
    public bool Success { get; set; }
    public string? Code { get; set; }
    public RALDANOTwainDirectSession? Session { get; set; }
    public List<RALDANOTwainDirectScannerInfo>? Scanners { get; set; }
    public List<RALDANOTwainDirectImageBlock>? ImageBlocks { get; set; }
    public RALDANOTwainDirectMetadata? Metadata { get; set; }
}

public class RALDANOTwainDirectSession
{
    public string? SessionId { get; set; }
    public string? State { get; set; }
    public bool ImageBlocksDrained { get; set; }
    public RALDANOTwainDirectSessionStatus? Status { get; set; }
}

public class RALDANOTwainDirectSessionStatus
{
    public bool Success { get; set; }
    public string? Detected { get; set; }
}

public class RALDANOTwainDirectScannerInfo
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Vendor { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Version { get; set; }
}

public class RALDANOTwainDirectImageBlock
{
    /// <summary>
    /// ImageData is a string, so each block carries text rather than raw bytes.
    /// </summary>
    public int ImageBlockNum { get; set; }
    public bool LastPart { get; set; }
    public string? ImageData { get; set; }
    public string? MimeType { get; set; }
}

public class RALDANOTwainDirectMetadata
{
    /// <summary>
    /// Sheets and images are counted separately; a sheet scanned on both sides gives two images, as
    /// RALDANOScannedImage's Side shows, so 3 duplex sheets count as 6 images.
    /// </summary>
    public int SheetCount { get; set; }
    public int ImageCount { get; set; }
    public int Resolution { get; set; }
}
