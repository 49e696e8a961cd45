using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Api.Interfaces;

/// <summary>
/// Interface for handling scan requests
/// </summary>
public interface IASWCNScanRequestHandler
{
    /// <summary>
    /// Handle TWAIN Direct request
    /// </summary>
    Task<RALDANOTwainDirectResponse> HandleTwainDirectRequestAsync(RALDANOTwainDirectRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get list of scanners
    /// </summary>
    Task<List<RALDANOScannerInfo>> GetScannersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get scanner capabilities
    /// </summary>
    Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string scannerName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get scanner status
    /// </summary>
    Task<RALDANOScannerStatus> GetStatusAsync(string key = "", CancellationToken cancellationToken = default);

    /// <summary>
    /// Execute a scan (buffered)
    /// </summary>
    Task<RALDANOScanResponse> ScanAsync(string scannerName, RALDANOScanParameters parameters, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel ongoing scan
    /// </summary>
    Task CancelScanAsync(string requestId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Stream scan results directly to HTTP response
    /// </summary>
    Task StreamScanToHttpAsync(RALDANOTwainDirectRequest request, Stream outputStream,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Stream simplified scan response directly to HTTP response
    /// </summary>
    Task StreamSimpleScanToHttpAsync(string sourceName, RALDANOScanParameters parameters, Stream outputStream,
        Action<RALDANOScanResponse>? onResponse = null, CancellationToken cancellationToken = default);
}
