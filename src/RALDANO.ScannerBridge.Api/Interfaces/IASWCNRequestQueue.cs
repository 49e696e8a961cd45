using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Api.Interfaces;

/// <summary>
/// Interface for request queue management
/// </summary>
public interface IASWCNRequestQueue
{
    /// <summary>
    /// Enqueue a scan request
    /// </summary>
    /// <param name="command">Scan command to enqueue</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task EnqueueAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Dequeue next request for processing
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<RALDANOScanCommand> DequeueAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get current queue depth
    /// </summary>
    int GetQueueDepth();
    
    /// <summary>
    /// Check if queue has capacity
    /// </summary>
    bool HasCapacity { get; }
    
    /// <summary>
    /// Clear all queued requests
    /// </summary>
    void Clear();
}
