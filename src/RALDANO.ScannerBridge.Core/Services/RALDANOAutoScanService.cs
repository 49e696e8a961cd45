using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Scanning;

namespace RALDANO.ScannerBridge.Core.Services
{
    /// <summary>Event args for auto-scan images ready notification.</summary>
    public class AutoScanImagesReadyEventArgs : EventArgs
    {
        public int ImageCount { get; set; }
        public int ScanNumber { get; set; }
    }

    /// <summary>
    /// Monitors paper sensor and triggers scans automatically when paper is loaded.
    /// </summary>
    public class RALDANOAutoScanService
    {
        private readonly IASWCNScannerService _scannerService;
        private readonly ILogger<RALDANOAutoScanService> _logger;
        private readonly ConcurrentQueue<RALDANOScannedImage> _imageQueue = new();
        private CancellationTokenSource? _cts;
        private Task? _monitorTask;
        private RALDANOScanParameters? _scanParameters;
        private volatile bool _isScanning;
        private volatile bool _isEnabled;
        /// <summary>
        /// Counts completed ScanAsync calls since the last fresh Enable, empty ones included. A
        /// scan that throws is not counted.
        /// </summary>
        private int _autoScanCount;
        /// <summary>
        /// The number of scans in a row that produced no image or threw. Any scan that returns an
        /// image resets it to zero, and so does a fresh Enable.
        /// </summary>
        private int _emptyScanRun;
        /// <summary>
        /// The run that reaches this number disables auto-scan. For example, empty, failed, empty
        /// disables on the third scan, while empty, 1 image, empty leaves the run at 1.
        /// </summary>
        private const int MaxEmptyScanRun = 3;

        /// <summary>
        /// How long auto-scan may keep running with nobody asking for results. If no
        /// <see cref="DequeueImages"/> call has been made within this window, the
        /// session is treated as abandoned: the monitor stops and the images it spent
        /// time scanning are dropped instead of being held (as file paths) forever.
        /// </summary>
        private static readonly TimeSpan ConsumerLeaseTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Holds DateTime.UtcNow ticks as a long so the polling caller and the monitor thread can
        /// update and read it atomically through Interlocked.
        /// </summary>
        private long _lastPollTicks;

        public bool IsEnabled => _isEnabled;
        public bool IsScanning => _isScanning;
        public bool HasImages => !_imageQueue.IsEmpty;

        /// <summary>Fires when a background auto-scan has completed and images are queued.</summary>
        public event EventHandler<AutoScanImagesReadyEventArgs>? ImagesReady;

        public RALDANOAutoScanService(
            IASWCNScannerService scannerService,
            ILogger<RALDANOAutoScanService> logger)
        {
            _scannerService = scannerService;
            _logger = logger;
        }

        /// <summary>Enable auto-scan with the given preview settings.</summary>
        public void Enable(RALDANOScanParameters parameters)
        {
            // This is assigned before the already-enabled check, so a running monitor uses the new
            // parameters from its next scan on.
            _scanParameters = parameters;

            // Calling Enable while already enabled only updates the parameters and keeps
            // the monitor, the scan count and any images the client has not collected yet.
            if (_isEnabled && _monitorTask is { IsCompleted: false })
            {
                _logger.LogWarning("Auto-scan already enabled, updating parameters");
                return;
            }

            _autoScanCount = 0;
            _emptyScanRun = 0;

            // A monitor that shut itself down, through lease expiry or empty scans, leaves its
            // token source behind. It is disposed here.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _isEnabled = true;
            // The lease must be renewed before the monitor starts. Otherwise a timestamp left over
            // from an earlier session, possibly older than five minutes, would stop the new
            // monitor on its first pass.
            RenewConsumerLease();

            _monitorTask = Task.Run(() => MonitorPaperSensorAsync(_cts.Token));

            _logger.LogInformation("Auto-scan enabled with parameters: {Resolution} DPI, {ColorMode}, Barcode={BarcodeEnabled}, OCR={OcrEnabled}",
                parameters.Resolution, parameters.ColorMode,
                parameters.BarcodeReadingEnabled, parameters.OCREnabled);
        }

        /// <summary>Disable auto-scan and cancel background monitoring.</summary>
        public async Task DisableAsync()
        {
            // After the monitor has disabled itself this returns at once, so the leftover token
            // source is only disposed by the next Enable.
            if (!_isEnabled)
                return;

            _isEnabled = false;
            var cts = _cts;
            var monitorTask = _monitorTask;
            cts?.Cancel();

            if (monitorTask != null)
            {
                try
                {
                    // ScanAsync is not given the token, so a scan in flight runs to completion
                    // here. Its images are enqueued before the queue is drained below, and so they
                    // are discarded too.
                    await monitorTask;
                }
                catch (OperationCanceledException) { }
            }

            // An Enable during the wait started a new monitor with its own token source, which
            // is left to it.
            if (_cts == cts)
            {
                _cts?.Dispose();
                _cts = null;
                _monitorTask = null;
            }

            // Drop whatever was never collected, and the temp files behind it.
            var abandoned = DrainQueue();
            DeleteSpoolDirectories(abandoned);

            _logger.LogInformation("Auto-scan disabled after {Count} scan(s); discarded {Uncollected} uncollected image(s)",
                _autoScanCount, abandoned.Count);
        }

        /// <summary>Get and clear all queued images from auto-scan background operations.</summary>
        public List<RALDANOScannedImage> DequeueImages()
        {
            // The lease is renewed even when the queue turns out empty, because a poll that finds
            // nothing still shows a live client.
            RenewConsumerLease();
            return DrainQueue();
        }

        /// <summary>
        /// Record that somebody is consuming results, so the auto-scan monitor keeps
        /// running. Any call to <see cref="DequeueImages"/> implicitly renews the lease;
        /// there is no separate heartbeat call the client has to remember to make.
        /// </summary>
        private void RenewConsumerLease()
        {
            Interlocked.Exchange(ref _lastPollTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>How long it is since results were last requested.</summary>
        private TimeSpan TimeSinceLastPoll()
            => DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastPollTicks), DateTimeKind.Utc);

        /// <summary>Shut the session down because nobody is consuming it any more.</summary>
        private void DisableExpiredSession()
        {
            // setting _isEnabled to false lets the monitor loop exit on its next pass;
            // we are running ON that loop, so it must not wait for itself
            _isEnabled = false;

            var abandoned = DrainQueue();
            DeleteSpoolDirectories(abandoned);

            _logger.LogWarning("Auto-scan: no image poll for over {LeaseMinutes:N0} min - the client is gone. Disabling after {Count} scan(s); discarded {Abandoned} uncollected image(s).",
                ConsumerLeaseTimeout.TotalMinutes, _autoScanCount, abandoned.Count);
        }

        private List<RALDANOScannedImage> DrainQueue()
        {
            var all = new List<RALDANOScannedImage>();
            while (_imageQueue.TryDequeue(out var img))
                all.Add(img);
            return all;
        }

        /// <summary>
        /// Remove the temp directories behind images we are abandoning.
        /// </summary>
        private void DeleteSpoolDirectories(List<RALDANOScannedImage> images)
        {
            // Each image's whole parent directory is deleted. The comparison is case-insensitive
            // so a directory shared by several images is deleted once. Images without a path, and
            // root paths with no parent, are skipped.
            foreach (var dir in images
                         .Select(i => i.SpooledFilePath)
                         .Where(p => !string.IsNullOrEmpty(p))
                         .Select(p => Path.GetDirectoryName(p)!)
                         .Where(d => !string.IsNullOrEmpty(d))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(dir, true);
                    _logger.LogDebug("Cleaned up abandoned spool directory: {Dir}", dir);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and the loop moves on to the remaining
                    // directories.
                    _logger.LogWarning(ex, "Failed to clean up abandoned spool directory: {Dir}", dir);
                }
            }
        }

        private async Task MonitorPaperSensorAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("Paper sensor monitoring started");

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Poll every 500ms
                    await Task.Delay(500, cancellationToken);

                    if (_isScanning)
                        continue;

                    // Nobody has asked for results for a long time: the client went away
                    // without disabling. Stop, so an abandoned session no longer feeds the
                    // scanner for an unbounded time.
                    if (TimeSinceLastPoll() > ConsumerLeaseTimeout)
                    {
                        // DisableExpiredSession does not cancel the token. The break is what ends
                        // the loop.
                        DisableExpiredSession();
                        break;
                    }

                    // Check if a source is open first
                    if (!_scannerService.IsSourceOpen)
                    {
                        _logger.LogDebug("Auto-scan: no source open, skipping poll");
                        continue;
                    }

                    // Check paper sensor
                    var hasPaper = await _scannerService.IsPaperLoadedAsync();
                    if (!hasPaper)
                        continue;

                    // Double-check sensor with a short delay to confirm paper is physically loaded
                    _logger.LogDebug("Auto-scan: paper detected, confirming in 100ms...");
                    // Paper must be reported on two reads about 100 ms apart before a scan starts.
                    await Task.Delay(100, cancellationToken);
                    var hasPaperStill = await _scannerService.IsPaperLoadedAsync();
                    if (!hasPaperStill)
                    {
                        _logger.LogDebug("Auto-scan: paper detection not confirmed, skipping");
                        continue;
                    }

                    _logger.LogInformation("Auto-scan: paper confirmed in feeder, starting scan #{Count}", _autoScanCount + 1);
                    // The scan runs inline, so the sensor is not polled again until it returns.
                    await PerformAutoScanAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Auto-scan: error during paper monitoring");
                    // Sleep to prevent polling flood (e.g., invisible dialog boxes)
                    try { await Task.Delay(1000, cancellationToken); }
                    catch (OperationCanceledException) { break; }
                }
            }

            _logger.LogDebug("Paper sensor monitoring stopped");
        }

        private async Task PerformAutoScanAsync(CancellationToken cancellationToken)
        {
            if (_scanParameters == null)
                return;

            _isScanning = true;

            try
            {
                var images = await _scannerService.ScanAsync(_scanParameters);
                _autoScanCount++;

                // Images are queued before the empty-run check, so a client can collect them
                // before a later disable drains the queue.
                foreach (var img in images)
                    _imageQueue.Enqueue(img);

                _logger.LogInformation(
                    "Auto-scan #{Count}: {ImageCount} image(s) scanned",
                    _autoScanCount, images.Count);

                // A scan that comes back empty while the sensor said there *was* paper
                // can mean the firmware mis-reported. Count it; a few in a row disable
                // auto-scan, so the scanner is handed back just like any other failure.
                if (images.Count > 0)
                {
                    _emptyScanRun = 0;
                }
                else if (++_emptyScanRun >= MaxEmptyScanRun)
                {
                    DisableAfterEmptyScans();
                    return;
                }

                // This also fires for an empty scan below the limit, with ImageCount 0. It runs on
                // the monitor thread. An exception thrown by a handler is caught below and counted
                // as a failed scan.
                ImagesReady?.Invoke(this, new AutoScanImagesReadyEventArgs
                {
                    ImageCount = images.Count,
                    ScanNumber = _autoScanCount
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto-scan: scan failed");

                // A scan that is cancelled or fails never produces an image, so it has to
                // be counted too - otherwise a stuck sensor would be retried forever
                // instead of handing the scanner back.
                if (++_emptyScanRun >= MaxEmptyScanRun)
                    DisableAfterEmptyScans();
            }
            finally
            {
                _isScanning = false;
            }
        }

        /// <summary>
        /// Disable auto-scan after a run of no-image scans against a paper sensor that
        /// keeps reporting paper.
        /// </summary>
        private void DisableAfterEmptyScans()
        {
            _isEnabled = false;
            // This runs on the monitor itself and does not wait for it. Cancelling makes the
            // loop's next delay throw, which ends it.
            _cts?.Cancel();

            // Discard any images partly scanned before the failure, and their temp files.
            var abandoned = DrainQueue();
            DeleteSpoolDirectories(abandoned);

            _logger.LogWarning("Auto-scan: {Run} scan(s) in a row produced no image while the paper sensor still reported paper loaded."
                + " Treating the sensor as unreliable and disabling after {Count} scan(s); discarded {Abandoned} uncollected image(s).",
                _emptyScanRun, _autoScanCount, abandoned.Count);
        }
    }
}
