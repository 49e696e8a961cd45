/*
 * ExecuteAsync dispatches each command type to the scanner or auto-scan service and wraps the
 * result as Succeeded or Failed, with the elapsed time on success. SendCommandAsync returns pages
 * inline by reading their spooled files into Base64Data. SendChunkedCommandAsync holds pages in a
 * queue under a one-slot lock, and its callback pulls them one at a time through
 * ReadRawChunkAsync. Pages still queued when the callback returns are dropped along with their
 * files. GetStatusAsync overlays auto-scan, busy and OCR state on the backend's status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using RALDANO.ScannerBridge.Api.Services;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Scanning;
using RALDANO.ScannerBridge.Contracts.Transport;
using RALDANO.ScannerBridge.Core.Services;

namespace RALDANO.ScannerBridge.Daemon.Transport;

/// <summary>
/// Answers each scan command in process, from the scanner service and the auto-scan service, as a
/// desktop application would answer over its pipe. A page's spooled file is deleted once its data
/// has gone out.
/// </summary>
public sealed class RALDANOInProcessTransport : IASWCNScannerTransport
{
    private readonly IASWCNScannerService _scanner;
    private readonly RALDANOAutoScanService _autoScan;
    private readonly ILogger<RALDANOInProcessTransport> _logger;

    // Chunked commands run one at a time, so the pages waiting to be read are always the running
    // command's own.
    private readonly SemaphoreSlim _chunkedLock = new(1, 1);
    /// <summary>
    /// Filled and emptied only under _chunkedLock; ReadRawChunkAsync dequeues from it while the
    /// callback runs.
    /// </summary>
    private readonly ConcurrentQueue<RALDANOScannedImage> _pendingChunks = new();
    /// <summary>
    /// True only while ScanAsync runs a manual scan, so status reports busy; volatile so status
    /// reads on other threads see the latest value.
    /// </summary>
    private volatile bool _scanInProgress;

    public RALDANOInProcessTransport(
        IASWCNScannerService scanner,
        RALDANOAutoScanService autoScan,
        ILogger<RALDANOInProcessTransport> logger)
    {
        _scanner = scanner;
        _autoScan = autoScan;
        _logger = logger;
    }

    /// <summary>
    /// Always true, because commands are answered here and not by a separate application.
    /// </summary>
    public Task<bool> IsDesktopAppConnectedAsync() => Task.FromResult(true);

    public async Task<RALDANOScanResponse> SendCommandAsync(RALDANOScanCommand command, CancellationToken cancellationToken = default)
    {
        // Pages are inlined after ExecuteAsync returns, so an error while reading a spooled file
        // propagates instead of becoming a Failed response.
        var response = await ExecuteAsync(command);
        foreach (var image in response.Images)
            await TakeSpooledDataAsync(image, cancellationToken);

        return response;
    }

    public async Task<RALDANOScanResponse> SendChunkedCommandAsync(RALDANOScanCommand command, Func<RALDANOScanResponse, Task> onResponse,
        CancellationToken cancellationToken = default)
    {
        // If the token cancels the wait, the lock is never taken and the finally below does not
        // run.
        await _chunkedLock.WaitAsync(cancellationToken);
        try
        {
            // An unknown source for GetCapabilities throws out of here, but the finally still
            // drains the queue and releases the lock.
            var response = await ExecuteAsync(command);
            foreach (var image in response.Images)
                _pendingChunks.Enqueue(image);

            // The pages go out as chunks, not inline.
            response.ImageCount = response.Images.Count;
            // Example: a three-page scan gives ImageCount 3 and an empty Images list, with three
            // pages left for three ReadRawChunkAsync calls.
            response.Images = new List<RALDANOScannedImage>();

            // Chunks can be read only while this callback runs; once it returns, the finally
            // empties the queue.
            await onResponse(response);
            return response;
        }
        finally
        {
            // Pages that the callback left unread are dropped with their files.
            while (_pendingChunks.TryDequeue(out var unread))
                DeleteSpooledFile(unread);

            // Released last, after draining, so a waiting command cannot enqueue pages before the
            // leftovers are gone.
            _chunkedLock.Release();
        }
    }

    /// <summary>The next page of the running chunked command, as one line of UTF-8 JSON.</summary>
    public async Task<(Stream Stream, long Length)> ReadRawChunkAsync(CancellationToken cancellationToken = default)
    {
        // Throws when nothing is queued, such as outside the callback or after ImageCount chunks
        // have been read.
        if (!_pendingChunks.TryDequeue(out var image))
            throw new InvalidOperationException("No page is waiting to be read.");

        // After this call the page's bytes exist only in Base64Data, because its file is deleted.
        await TakeSpooledDataAsync(image, cancellationToken);

        // Disposing the writer flushes it before the stream is rewound; without that flush the
        // stream could be empty or partial.
        var chunk = new MemoryStream();
        using (var writer = new Utf8JsonWriter(chunk))
            RALDANOScanRequestHandler.WriteImageToJson(writer, image);

        chunk.Position = 0;
        return (chunk, chunk.Length);
    }

    /// <summary>
    /// EnsureKnownSourceAsync runs before the try, so its ArgumentException reaches the caller; any
    /// exception inside the switch becomes a Failed response instead.
    /// </summary>
    private async Task<RALDANOScanResponse> ExecuteAsync(RALDANOScanCommand command)
    {
        // An unknown scanner is the caller's mistake, not a failed command: the capabilities
        // endpoint answers it with 404.
        if (command.CommandType == RALDANOCommandType.GetCapabilities)
            await EnsureKnownSourceAsync(command.SourceName);

        // Timing starts after the source check, and ElapsedMs is set only on responses from the
        // switch, never on the catch's Failed ones.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Only the matching arm runs, so each command makes one service call; SourceName is
            // non-null for capabilities because the check above matched it against a listed
            // source.
            var response = command.CommandType switch
            {
                RALDANOCommandType.GetSources => Succeeded(new() { AvailableSources = await _scanner.GetSourcesAsync() }),
                RALDANOCommandType.GetCapabilities => Succeeded(new() { Capabilities = await _scanner.GetCapabilitiesAsync(command.SourceName!) }),
                RALDANOCommandType.GetStatus => Succeeded(new() { ScannerStatus = await GetStatusAsync() }),
                RALDANOCommandType.OpenSource => await OpenSourceAsync(command.SourceName),
                RALDANOCommandType.CloseSource => await CompletedAsync(_scanner.CloseSourceAsync(), "Source closed"),
                RALDANOCommandType.Scan => await ScanAsync(command),
                RALDANOCommandType.CancelScan => await CompletedAsync(_scanner.CancelScanAsync(), "Cancel requested"),
                RALDANOCommandType.GetVersion => Succeeded(new()
                {
                    Version = new RALDANOVersionInfo { DesktopVersion = typeof(RALDANOInProcessTransport).Assembly.GetName().Version?.ToString() }
                }),
                RALDANOCommandType.EnableAutoScan => EnableAutoScan(command.Parameters),
                RALDANOCommandType.DisableAutoScan => await CompletedAsync(_autoScan.DisableAsync(), "Auto-scan disabled"),
                RALDANOCommandType.GetAutoScannedImages => Succeeded(new()
                {
                    Images = _autoScan.DequeueImages(),
                    ScannerStatus = await GetStatusAsync()
                }),
                _ => Failed($"Unknown command {command.CommandType}")
            };

            response.ElapsedMs = stopwatch.ElapsedMilliseconds;
            return response;
        }
        catch (Exception ex)
        {
            // The exception is logged as a warning, and the client receives only its message.
            _logger.LogWarning(ex, "{Command} failed", command.CommandType);
            return Failed(ex.Message);
        }
    }

    private async Task EnsureKnownSourceAsync(string? sourceName)
    {
        // The full list is fetched on every capabilities call; matching ignores case, so 'scanner
        // a' finds 'Scanner A'.
        var sources = await _scanner.GetSourcesAsync();
        if (!sources.Any(s => string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"No scanner named '{sourceName}' is available.");
    }

    private async Task<RALDANOScannerStatus> GetStatusAsync()
    {
        // Busy is true when either an auto-scan or a manual scan is running; OCR state comes from
        // the licence status, not the backend.
        var status = await _scanner.GetStatusAsync();
        status.AutoScanEnabled = _autoScan.IsEnabled;
        status.IsBusy = _autoScan.IsScanning || _scanInProgress;
        status.OCREnabled = LicenseHelper.OcrActiveLicenceStatus;
        return status;
    }

    private async Task<RALDANOScanResponse> OpenSourceAsync(string? sourceName)
    {
        // Null, empty and a backend refusal all give the same failure; for null the message reads
        // "Could not open ''".
        if (string.IsNullOrEmpty(sourceName) || !await _scanner.OpenSourceAsync(sourceName))
            return Failed($"Could not open '{sourceName}'");

        return Succeeded(new() { Message = $"Opened {sourceName}" });
    }

    private async Task<RALDANOScanResponse> ScanAsync(RALDANOScanCommand command)
    {
        // With no SourceName the scan uses whatever source is already open; a failed open is
        // returned unchanged and no scan starts.
        if (!string.IsNullOrEmpty(command.SourceName))
        {
            var opened = await OpenSourceAsync(command.SourceName);
            if (!opened.Success)
                return opened;
        }

        // The finally clears the flag even when the backend throws; ExecuteAsync then turns that
        // exception into a Failed response.
        _scanInProgress = true;
        try
        {
            // Missing parameters fall back to a default-constructed set, as EnableAutoScan also
            // does.
            var images = await _scanner.ScanAsync(command.Parameters ?? new RALDANOScanParameters());
            return Succeeded(new() { Images = images, Message = $"{images.Count} page(s) scanned" });
        }
        finally
        {
            _scanInProgress = false;
        }
    }

    private RALDANOScanResponse EnableAutoScan(RALDANOScanParameters? parameters)
    {
        _autoScan.Enable(parameters ?? new RALDANOScanParameters());
        return Succeeded(new() { Message = "Auto-scan enabled" });
    }

    /// <summary>
    /// The task has already started; awaiting it here surfaces any fault into ExecuteAsync's catch.
    /// </summary>
    private static async Task<RALDANOScanResponse> CompletedAsync(Task operation, string message)
    {
        await operation;
        return Succeeded(new() { Message = message });
    }

    /// <summary>
    /// Keeps every field the caller filled in, and only marks the response as successful and
    /// completed.
    /// </summary>
    private static RALDANOScanResponse Succeeded(RALDANOScanResponse response)
    {
        response.Success = true;
        response.Status = RALDANOScanStatus.Completed;
        return response;
    }

    private static RALDANOScanResponse Failed(string message)
        => new() { Success = false, Status = RALDANOScanStatus.Failed, Message = message };

    /// <summary>Reads a page's spooled file into Base64Data, then deletes it.</summary>
    private static async Task TakeSpooledDataAsync(RALDANOScannedImage image, CancellationToken cancellationToken)
    {
        // Pages without a spooled file keep whatever Base64Data they already have.
        if (string.IsNullOrEmpty(image.SpooledFilePath))
            return;

        // The whole file is read into memory, and Base64 grows it by a third: a 3 MB page becomes
        // 4 MB of text.
        image.Base64Data = Convert.ToBase64String(await File.ReadAllBytesAsync(image.SpooledFilePath, cancellationToken));
        DeleteSpooledFile(image);
    }

    /// <summary>Deletes a page's file, and its scan's folder once that is empty.</summary>
    private static void DeleteSpooledFile(RALDANOScannedImage image)
    {
        try
        {
            if (string.IsNullOrEmpty(image.SpooledFilePath))
                return;

            File.Delete(image.SpooledFilePath);
            var folder = Path.GetDirectoryName(image.SpooledFilePath);
            // The folder is removed only once it has no files or subfolders left, so deleting a
            // scan's last page removes the folder too.
            if (folder != null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (IOException)
        {
            // The sweep at the next start removes what is left.
        }
    }
}
