/*
 * A scanner backend's contract: list and refresh sources, read a source's capabilities, open one
 * source and close it, scan on it, report status, paper and online state, and cancel. It also
 * exposes the last error and raises ScanProgress while a scan runs.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Contracts.Scanning;

/// <summary>A scanner backend: its sources, one open session at a time, and scans on it.</summary>
public interface IASWCNScannerService
{
    bool IsInitialized { get; }
    bool IsSourceOpen { get; }
    string? CurrentSourceName { get; }
    string? LastError { get; }

    event EventHandler<RALDANOScanProgressEventArgs>? ScanProgress;

    Task<List<RALDANOScannerInfo>> GetSourcesAsync();
    Task RefreshScannersAsync();
    Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName);
    Task<bool> OpenSourceAsync(string sourceName);
    Task CloseSourceAsync();
    Task<List<RALDANOScannedImage>> ScanAsync(RALDANOScanParameters parameters);
    Task<RALDANOScannerStatus> GetStatusAsync();
    Task<bool> IsPaperLoadedAsync();
    Task<bool> IsScannerOnlineAsync();
    Task CancelScanAsync();
}

/// <summary>
/// Carries the current page number and the page total for each ScanProgress event.
/// </summary>
public class RALDANOScanProgressEventArgs : EventArgs
{
    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
}
