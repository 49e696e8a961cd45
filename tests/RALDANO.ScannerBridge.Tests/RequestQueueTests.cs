/*
 * Checks RALDANORequestQueue with capacity 1: DequeueAsync waits until an item arrives, a full
 * queue throws InvalidOperationException on enqueue, and Clear empties it so there is room again.
 */
using RALDANO.ScannerBridge.Api.Services;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Tests;

public class RequestQueueTests
{
    [Fact]
    public async Task FullQueueRefusesAndDequeueWaitsForAnItem()
    {
        var queue = new RALDANORequestQueue(capacity: 1);
        // Started on the empty queue, this dequeue stays pending until the Scan command is
        // enqueued.
        var waiting = queue.DequeueAsync();
        Assert.False(waiting.IsCompleted);

        await queue.EnqueueAsync(new RALDANOScanCommand { CommandType = RALDANOCommandType.Scan });
        Assert.Equal(RALDANOCommandType.Scan, (await waiting).CommandType);

        await queue.EnqueueAsync(new RALDANOScanCommand());
        Assert.False(queue.HasCapacity);
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync(new RALDANOScanCommand()));

        queue.Clear();
        Assert.Equal(0, queue.GetQueueDepth());
        Assert.True(queue.HasCapacity);
    }
}
