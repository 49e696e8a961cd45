/*
 * Queues scan commands in a bounded channel, 100 by default. EnqueueAsync never waits: when the
 * channel is full, TryWrite fails and the caller gets an exception at once. DequeueAsync waits
 * until a command arrives or its token is cancelled. Depth and capacity are both read from the
 * reader's current count.
 */
using System.Threading.Channels;
using RALDANO.ScannerBridge.Api.Interfaces;
using RALDANO.ScannerBridge.Contracts.DTOs;

namespace RALDANO.ScannerBridge.Api.Services;

/// <summary>
/// Scan requests over a bounded queue. A full queue refuses new requests instead of waiting.
/// </summary>
public class RALDANORequestQueue : IASWCNRequestQueue
{
    private readonly int _capacity;
    private readonly Channel<RALDANOScanCommand> _channel;

    public RALDANORequestQueue(int capacity = 100)
    {
        _capacity = capacity;
        _channel = Channel.CreateBounded<RALDANOScanCommand>(capacity);
    }

    public Task EnqueueAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default)
    {
        // A bounded channel created with just a capacity makes TryWrite return false when full.
        // With a capacity of 100, the 101st pending command throws here.
        if (!_channel.Writer.TryWrite(command))
            throw new InvalidOperationException("The request queue is full. Try again later.");

        return Task.CompletedTask;
    }

    public async Task<RALDANOScanCommand> DequeueAsync(CancellationToken cancellationToken = default)
        => await _channel.Reader.ReadAsync(cancellationToken);

    /// <summary>
    /// Counts commands written but not yet dequeued.
    /// </summary>
    public int GetQueueDepth() => _channel.Reader.Count;

    /// <summary>
    /// With a capacity of 100, a depth of 99 gives true and a depth of 100 gives false.
    /// </summary>
    public bool HasCapacity => _channel.Reader.Count < _capacity;

    public void Clear()
    {
        // Reads and discards commands until none is waiting; a command written during the loop may
        // also be removed.
        while (_channel.Reader.TryRead(out _))
        {
        }
    }
}
