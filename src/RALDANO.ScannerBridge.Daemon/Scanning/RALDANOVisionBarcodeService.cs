/*
 * Finds barcodes in an image file with two shim calls and turns them into contract results. The
 * first call runs detection and reports a count, and the second copies the results out as JSON.
 * ReadBarcodesAsync checks that the file exists, takes the lock and runs Detect on a thread-pool
 * thread. Filter then drops detections below the level's thresholds and passes each surviving
 * PDF417 result to ApplyAamva.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Scanning;
using RALDANO.ScannerBridge.IDCard;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

/// <summary>
/// Reads barcodes out of a scanned image through the native shim, then filters
/// them by <see cref="RALDANOBarcodeFilterLevel"/> and parses any AAMVA driver's
/// license payload.
///
/// Confidence, area and text length are used to reject low-quality detections.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class RALDANOVisionBarcodeService : IASWCNBarcodeService
{
    private const string Library = "libRALDANOScannerBridgeShim";

    [DllImport(Library, EntryPoint = "raldano_barcode_detect")]
    private static extern int DetectNative(string imagePath, out int count);

    [DllImport(Library, EntryPoint = "raldano_barcode_result_json")]
    private static extern int ResultJson(byte[]? buffer, int bufferLen, out int needed);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // Detection and reading its results back must not interleave,
    // so detection is serialised behind a semaphore.
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly ILogger<RALDANOVisionBarcodeService> _logger;

    public RALDANOVisionBarcodeService(ILogger<RALDANOVisionBarcodeService> logger) => _logger = logger;

    public async Task<List<RALDANOBarcodeResult>> ReadBarcodesAsync(string imagePath, RALDANOBarcodeFilterLevel filterLevel)
    {
        if (!File.Exists(imagePath))
        {
            _logger.LogWarning("Cannot read barcodes: {Path} does not exist", imagePath);
            return [];
        }

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run moves the blocking native calls off the caller's thread; the release in the
            // finally block keeps the semaphore from staying held if Detect or deserialization
            // throws.
            var raw = await Task.Run(() => Detect(imagePath)).ConfigureAwait(false);
            return Filter(raw, filterLevel);
        }
        finally
        {
            _lock.Release();
        }
    }

    private List<RALDANOVisionBarcode> Detect(string imagePath)
    {
        // A nonzero shim result counts as failure: it is logged and yields an empty list without
        // reading any JSON.
        var result = DetectNative(imagePath, out var count);
        if (result != 0)
        {
            _logger.LogWarning("Barcode detection failed (shim result {Result})", result);
            return [];
        }
        if (count == 0) return [];

        // Ask the shim how large its buffer needs to be instead of guessing.
        ResultJson(null, 0, out var needed);
        // The string below leaves out the buffer's last byte, so needed counts one byte past the
        // JSON text; a value of 1 or less leaves no text to parse.
        if (needed <= 1) return [];

        var buffer = new byte[needed];
        if (ResultJson(buffer, needed, out _) != 0)
        {
            _logger.LogWarning("Could not read barcode results back from the shim");
            return [];
        }

        var json = System.Text.Encoding.UTF8.GetString(buffer, 0, needed - 1);
        // A JSON literal null deserializes to null and becomes an empty list; malformed JSON
        // throws out through ReadBarcodesAsync.
        return JsonSerializer.Deserialize<List<RALDANOVisionBarcode>>(json, Json) ?? [];
    }

    private List<RALDANOBarcodeResult> Filter(List<RALDANOVisionBarcode> found, RALDANOBarcodeFilterLevel filterLevel)
    {
        // Any unlisted level falls back to Low's thresholds, and even None still drops empty text.
        // At Medium, confidence 0.9 with width 0.05 and height 0.03 gives area 0.0015, which is
        // below 0.002, so the barcode is filtered out.
        var (minConfidence, minArea, minLength) = filterLevel switch
        {
            RALDANOBarcodeFilterLevel.None => (0f, 0.0, 1),
            RALDANOBarcodeFilterLevel.Low => (0.5f, 0.0005, 1),
            RALDANOBarcodeFilterLevel.Medium => (0.8f, 0.002, 4),
            RALDANOBarcodeFilterLevel.High => (0.95f, 0.005, 6),
            _ => (0.5f, 0.0005, 1),
        };

        var results = new List<RALDANOBarcodeResult>();
        foreach (var barcode in found)
        {
            var area = barcode.Width * barcode.Height;
            if (barcode.Confidence < minConfidence || area < minArea || barcode.Text.Length < minLength)
            {
                _logger.LogDebug(
                    "Filtered a {Type} barcode at {Level}: confidence {Confidence:F2}, area {Area:F5}, length {Length}",
                    barcode.Type, filterLevel, barcode.Confidence, area, barcode.Text.Length);
                continue;
            }

            var result = new RALDANOBarcodeResult
            {
                Text = barcode.Text,
                BarcodeType = barcode.Type,
                Confidence = barcode.Confidence,
            };

            ApplyAamva(result);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Fills in the driver license fields: anything that isn't PDF417, or that
    /// doesn't look like an AAMVA payload, is quietly left with IsAamva = false.
    /// </summary>
    private void ApplyAamva(RALDANOBarcodeResult result)
    {
        // The type match ignores case, so "pdf_417" also qualifies; every other type returns with
        // the result unchanged.
        if (!result.BarcodeType.Equals("PDF_417", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            if (!IDCardReader.IsAamva(result.Text)) return;

            // If ReadPdf417DriversLicenseBarcode throws after this point, the result keeps IsAamva
            // = true with no ParsedData, and Filter still returns it.
            result.IsAamva = true;
            var idCard = IDCardReader.ReadPdf417DriversLicenseBarcode(result.Text);
            // ParsedData holds the parsed card serialized with default JsonSerializer options.
            result.ParsedData = JsonSerializer.Serialize(idCard);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PDF417 payload could not be parsed as AAMVA");
        }
    }
}
