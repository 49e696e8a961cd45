using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.Scanning;

/// <summary>Barcode reading of a scanned page, filtered by level.</summary>
public interface IASWCNBarcodeService
{
    Task<List<RALDANOBarcodeResult>> ReadBarcodesAsync(string imagePath, RALDANOBarcodeFilterLevel filterLevel);
}
