/*
 * Checks that re-enabling auto-scan while an earlier DisableAsync is still waiting on a blocked
 * scan leaves a monitor that a later DisableAsync stops.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Core.Services;
using RALDANO.ScannerBridge.Daemon.Scanning;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>The auto-scan monitor over the stub scanner, whose feeder always reports paper.</summary>
public class AutoScanServiceTests
{
    [Fact]
    public async Task EnableWhileDisableWaitsForAScanLeavesTheNewMonitorStoppable()
    {
        var scanner = new RALDANOStubScannerService(NullLogger<RALDANOStubScannerService>.Instance);
        await scanner.OpenSourceAsync("Stub");
        var autoScan = new RALDANOAutoScanService(scanner, NullLogger<RALDANOAutoScanService>.Instance);
        var scans = 0;
        using var scanning = new SemaphoreSlim(0);
        using var release = new ManualResetEventSlim();
        // Counts scans, signals that one has started, then blocks it until release is set, holding
        // the scan in progress.
        scanner.ScanProgress += (_, _) =>
        {
            Interlocked.Increment(ref scans);
            scanning.Release();
            release.Wait();
        };

        autoScan.Enable(new RALDANOScanParameters { MaxPages = 1 });
        Assert.True(await scanning.WaitAsync(TimeSpan.FromSeconds(10)));
        // Disable begins while the scan is held, and Enable runs before that scan completes; this
        // is the race under test.
        var disabling = autoScan.DisableAsync();
        autoScan.Enable(new RALDANOScanParameters { MaxPages = 1 });
        release.Set();
        await disabling;
        await autoScan.DisableAsync();

        // After the final disable, no further scan may start within 1.5 seconds, even though the
        // stub's feeder always reports paper.
        var scansAtDisable = Volatile.Read(ref scans);
        await Task.Delay(1500);
        Assert.Equal(scansAtDisable, Volatile.Read(ref scans));
    }
}
