using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Contracts.Transport;

/// <summary>The channel to whatever answers scanner commands.</summary>
public interface IASWCNScannerTransport
{
    Task<bool> IsDesktopAppConnectedAsync();

    Task<RALDANOScanResponse> SendCommandAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a command whose pages come as raw chunks: the callback gets the response with
    /// ImageCount set and reads that many chunks through ReadRawChunkAsync. Returns the response
    /// once the callback has run.
    /// </summary>
    Task<RALDANOScanResponse> SendChunkedCommandAsync(RALDANOScanCommand command, Func<RALDANOScanResponse, Task> onResponse,
        CancellationToken cancellationToken = default);

    /// <summary>The next chunk of the running chunked command, and its length in bytes.</summary>
    Task<(Stream Stream, long Length)> ReadRawChunkAsync(CancellationToken cancellationToken = default);
}
