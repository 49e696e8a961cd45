/*
 * An ASP.NET Core controller under api/twain that relays browser or mobile scanner requests to a
 * desktop application through a transport (_pipeClient) and a scan request handler. Most endpoints
 * first ask the transport whether the desktop app is connected and answer 503 if it is not; the
 * supported-models endpoint skips that check. The scan endpoints write the handler's output
 * straight into the response body, so once bytes have gone out an error body can no longer be sent
 * and the exception is rethrown instead. The auto-scan events endpoint keeps a server-sent events
 * stream open, polling the desktop roughly every 500 ms and relaying each image as an "image"
 * event.
 */
using System.Text.Json;
using RALDANO.ScannerBridge.Api.Interfaces;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Scanning;
using RALDANO.ScannerBridge.Contracts.Transport;
using Microsoft.AspNetCore.Mvc;

namespace RALDANO.ScannerBridge.Api.Controllers;

/// <summary>
/// Embedded TWAIN Direct REST API controller for browser/mobile scanning
/// </summary>
[ApiController]
[Route("api/twain")]
public class RALDANOTwainController : ControllerBase
{
    /// <summary>
    /// Does the TWAIN Direct, status, scanner list, capability, scan and cancel work; the
    /// controller mostly maps its results and exceptions to HTTP status codes.
    /// </summary>
    private readonly IASWCNScanRequestHandler _scanHandler;
    /// <summary>
    /// Used both for the connection check that guards most endpoints and for sending raw commands
    /// (version, auto-scan) and reading raw image chunks.
    /// </summary>
    private readonly IASWCNScannerTransport _pipeClient;
    private readonly ILogger<RALDANOTwainController> _logger;
    /// <summary>
    /// Optional; when null, GetSupportedModels answers 501 instead of enumerating models.
    /// </summary>
    private readonly IASWCNSupportedModelsProvider? _supportedModels;

    /// <summary>
    /// supportedModels defaults to null, so the controller can still be built without a model
    /// provider; only the supported-models endpoint depends on it.
    /// </summary>
    public RALDANOTwainController(
        IASWCNScanRequestHandler scanHandler,
        IASWCNScannerTransport pipeClient,
        ILogger<RALDANOTwainController> logger,
        IASWCNSupportedModelsProvider? supportedModels = null)
    {
        _scanHandler = scanHandler;
        _pipeClient = pipeClient;
        _logger = logger;
        _supportedModels = supportedModels;
    }

    /// <summary>
    /// TWAIN Direct API endpoint - handles all TWAIN Direct commands
    /// </summary>
    [HttpPost]
    [Produces("application/json")]
    public async Task<IActionResult> ProcessTwainDirectRequest([FromBody] RALDANOTwainDirectRequest request)
    {
        _logger.LogInformation("TWAIN Direct request: {Method} (CommandId: {CommandId})",
            request.Method, request.CommandId);

        // Rejects a missing or empty method with 400 before any contact with the desktop, using
        // the same TWAIN-style error body as the other failures.
        if (string.IsNullOrEmpty(request.Method))
        {
            return BadRequest(CreateErrorResponse(request, "INVALID_REQUEST", "Method is required"));
        }

        // Check if desktop app is connected
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            // This check runs outside the try block below, so an exception thrown by the
            // connection check itself is not mapped by those catch clauses.
            _logger.LogWarning("Desktop application not connected");
            return StatusCode(503, CreateErrorResponse(request, "SERVICE_UNAVAILABLE",
                "Scanner service not available. Please ensure the RALDANO Desktop application is running."));
        }

        // The catch clauses map failures to 504 (timeout), 499 (cancelled) or 500 (anything else),
        // but only while the response has not started.
        try
        {
            // Check if this is a scan request (streaming endpoint)
            if (request.Method?.ToLowerInvariant() == "scan")
            {
                // Stream scan response directly to avoid buffering large images in memory
                HttpContext.Response.ContentType = "application/json";
                // Content type and status are set before the handler writes, because the first
                // body write sends the headers and they cannot change afterwards.
                HttpContext.Response.StatusCode = 200;
                
                // The method match above ignores case, so "Scan" and "SCAN" also take this
                // streaming path; RequestAborted stops the handler when the client disconnects.
                await _scanHandler.StreamScanToHttpAsync(request, HttpContext.Response.Body, 
                    HttpContext.RequestAborted);
                
                // EmptyResult makes MVC write nothing more, since the handler has already produced
                // the whole body.
                return new EmptyResult(); // Already written to response stream
            }
            else
            {
                // Standard buffered response for other commands
                var response = await _scanHandler.HandleTwainDirectRequestAsync(request, HttpContext.RequestAborted);
                // Returns 200 whatever the Success flag inside the TWAIN response says; only
                // exceptions produce other status codes.
                return Ok(response);
            }
        }
        catch (TimeoutException ex)
        {
            _logger.LogError(ex, "Request timeout for {Method}", request.Method);
            if (HttpContext.Response.HasStarted)
            {
                // Response already in progress; an error body cannot be written
                // after streaming has started.
                throw;
            }
            return StatusCode(504, CreateErrorResponse(request, "TIMEOUT", "Operation timed out"));
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so a timeout surfaced
            // as a task cancellation lands here rather than in the TimeoutException clause.
            _logger.LogInformation("Request cancelled for {Method}", request.Method);
            if (HttpContext.Response.HasStarted)
            {
                throw;
            }
            // 499 is not a standard HTTP status; here it marks a request that was cancelled before
            // any body was written.
            return StatusCode(499, CreateErrorResponse(request, "CANCELLED", "Request was cancelled"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing TWAIN Direct request: {Method}", request.Method);
            if (HttpContext.Response.HasStarted)
            {
                throw;
            }
            // The exception message is sent back to the client in the session status's Detected
            // field.
            return StatusCode(500, CreateErrorResponse(request, "INTERNAL_ERROR", ex.Message));
        }
    }

    /// <summary>
    /// Get scanner information (convenience endpoint)
    /// </summary>
    [HttpGet("infoex")]
    [Produces("application/json")]
    public async Task<IActionResult> GetScannerInfo()
    {
        // Builds a synthetic "infoex" request with a fresh GUID as CommandId and reuses the main
        // endpoint, so it gets the same connection check and error mapping.
        var request = new RALDANOTwainDirectRequest
        {
            Method = "infoex",
            CommandId = Guid.NewGuid().ToString()
        };

        return await ProcessTwainDirectRequest(request);
    }

    /// <summary>
    /// Get status (convenience endpoint)
    /// </summary>
    [HttpGet("status/{key?}")]
    [Produces("application/json")]
    public async Task<IActionResult> GetStatus(string key)
    {
        try
        {
            // Unlike the other endpoints, a disconnected desktop is not an error here: the reply
            // is still 200 with desktopConnected false and status null.
            bool isConnected = await _pipeClient.IsDesktopAppConnectedAsync();
            RALDANOScannerStatus? scannerStatus = null;
            
            if (isConnected)
            {
                try
                {
                    // The route key is optional; a missing key is passed as an empty string, which
                    // matches the handler's default.
                    scannerStatus = await _scanHandler.GetStatusAsync(key ?? string.Empty);
                }
                catch (Exception ex)
                {
                    // A failing status query is only logged; the reply still reports success with
                    // a null status.
                    _logger.LogWarning(ex, "Could not get scanner status");
                }
            }

            return Ok(new
            {
                success = true,
                serviceRunning = true,
                desktopConnected = isConnected,
                status = scannerStatus,
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting status");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Get service and desktop app version
    /// </summary>
    [HttpGet("version")]
    [Produces("application/json")]
    public async Task<IActionResult> GetVersion()
    {
        // Taken from the assembly metadata; it is null if the assembly carries no version, and is
        // then serialized as null.
        var serviceVersion = typeof(RALDANOTwainController).Assembly.GetName().Version?.ToString();
        string? desktopVersion = null;
        
        // Try to get desktop version
        bool isConnected = await _pipeClient.IsDesktopAppConnectedAsync();
        if (isConnected)
        {
            try
            {
                // The 5000 ms timeout bounds how long the version endpoint waits on the desktop.
                var command = new RALDANOScanCommand
                {
                    CommandType = RALDANOCommandType.GetVersion,
                    TimeoutMs = 5000
                };
                var response = await _pipeClient.SendCommandAsync(command);
                // Stays null when the desktop's reply has no Version part.
                desktopVersion = response.Version?.DesktopVersion;
            }
            catch (Exception ex)
            {
                // A failed version query does not fail the endpoint; desktopVersion is simply
                // reported as null.
                _logger.LogWarning(ex, "Could not get desktop version");
            }
        }

        return Ok(new
        {
            success = true,
            service = "LanreviaScan Web Connect",
            serviceVersion,
            desktopVersion,
            desktopConnected = isConnected,
            timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Get the registry of recognized scanner models (does not require a connected desktop).
    /// </summary>
    [HttpGet("supported-models")]
    [Produces("application/json")]
    public async Task<IActionResult> GetSupportedModels()
    {
        if (_supportedModels == null)
        {
            return StatusCode(501, new { success = false, error = "This host cannot enumerate installed scanner drivers" });
        }

        var models = await _supportedModels.GetSupportedModelsAsync();
        // IDs are formatted as four-digit lowercase hex with a 0x prefix, e.g. a vendor ID of 1208
        // becomes "0x04b8".
        return Ok(new
        {
            success = true,
            count = models.Count,
            models = models.Select(m => new
            {
                name = m.Name,
                vendorId = $"0x{m.UsbVendorId:x4}",
                productId = $"0x{m.UsbProductId:x4}",
                driver = m.Driver,
            }),
        });
    }

    /// <summary>
    /// Get list of available scanners
    /// </summary>
    [HttpGet("scanners")]
    [Produces("application/json")]
    public async Task<IActionResult> GetScanners()
    {
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            return StatusCode(503, new { success = false, error = "Desktop application not connected" });
        }

        try
        {
            var scanners = await _scanHandler.GetScannersAsync();
            // count repeats the list length so clients need not count the array themselves.
            return Ok(new { success = true, scanners, count = scanners.Count });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting scanners");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Get scanner capabilities
    /// </summary>
    [HttpGet("scanners/{name}/capabilities")]
    [Produces("application/json")]
    public async Task<IActionResult> GetCapabilities(string name)
    {
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            return StatusCode(503, new { success = false, error = "Desktop application not connected" });
        }

        try
        {
            var capabilities = await _scanHandler.GetCapabilitiesAsync(name);
            return Ok(new { success = true, capabilities });
        }
        catch (ArgumentException ex)
        {
            // The handler's ArgumentException is read as an unknown scanner name and answered with
            // 404; ArgumentNullException derives from it and is treated the same way.
            return NotFound(new { success = false, error = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting capabilities for {ScannerName}", name);
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Simplified scan endpoint
    /// </summary>
    [HttpPost("scan")]
    [Produces("application/json")]
    public async Task<IActionResult> Scan([FromBody] RALDANOSimpleScanRequest request)
    {
        // The connection check comes before validation, so a request with no scanner name to a
        // disconnected desktop gets 503, not 400.
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            return StatusCode(503, new { success = false, error = "Desktop application not connected" });
        }

        // IsNullOrEmpty lets a whitespace-only name through to the handler.
        if (string.IsNullOrEmpty(request.ScannerName))
        {
            return BadRequest(new { success = false, error = "Scanner name is required" });
        }

        try
        {
            // Stream scan response directly to avoid buffering large images in memory
            HttpContext.Response.ContentType = "application/json";
            
            // Missing parameters are replaced by a default parameter object, and the callback sets
            // 200 or 500 from the handler's response Success flag; that status only reaches the
            // client if it is set before the handler starts writing the body.
            await _scanHandler.StreamSimpleScanToHttpAsync(
                request.ScannerName,
                request.Parameters ?? new RALDANOScanParameters(),
                HttpContext.Response.Body,
                response =>
                {
                    // Set appropriate HTTP status code based on response
                    HttpContext.Response.StatusCode = response.Success ? 200 : 500;
                },
                HttpContext.RequestAborted);
            
            return new EmptyResult(); // Already written to response stream
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during scan");
            // Once pages have gone out the status can no longer change, so rethrowing is the only
            // way left to abort the response.
            if (HttpContext.Response.HasStarted)
            {
                throw;
            }
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Cancel ongoing scan
    /// </summary>
    [HttpPost("cancel")]
    [Produces("application/json")]
    public async Task<IActionResult> CancelScan([FromBody] RALDANOCancelRequest? request)
    {
        try
        {
            // No connection check happens here; a null body or a null RequestId is sent to the
            // handler as an empty string.
            await _scanHandler.CancelScanAsync(request?.RequestId ?? "", HttpContext.RequestAborted);
            return Ok(new { success = true, message = "Cancel request sent" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling scan");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Enable auto-scan monitoring
    /// </summary>
    [HttpPost("autoscan/enable")]
    [Produces("application/json")]
    public async Task<IActionResult> EnableAutoScan([FromBody] RALDANOAutoScanRequest? request)
    {
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            return StatusCode(503, new { success = false, error = "Desktop application not connected" });
        }

        try
        {
            // Send command through named pipe
            var command = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.EnableAutoScan,
                Parameters = request?.Parameters ?? new RALDANOScanParameters()
            };

            // The desktop's Success flag and message are passed through inside a 200 reply, so a
            // refused command still returns HTTP 200.
            var response = await _pipeClient.SendCommandAsync(command);
            return Ok(new { success = response.Success, message = response.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enabling auto-scan");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Disable auto-scan monitoring
    /// </summary>
    [HttpPost("autoscan/disable")]
    [Produces("application/json")]
    public async Task<IActionResult> DisableAutoScan()
    {
        if (!await _pipeClient.IsDesktopAppConnectedAsync())
        {
            return StatusCode(503, new { success = false, error = "Desktop application not connected" });
        }

        try
        {
            var command = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.DisableAutoScan
            };

            var response = await _pipeClient.SendCommandAsync(command);
            // As with enabling, a failed disable is reported in the body's success field, not in
            // the status code.
            return Ok(new { success = response.Success, message = response.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disabling auto-scan");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// SSE endpoint for auto-scan results
    /// </summary>
    [HttpGet("autoscan/events")]
    public async Task AutoScanEvents(CancellationToken cancellationToken)
    {
        // Set SSE headers
        Response.Headers.Append("Content-Type", "text/event-stream");
        // no-cache and keep-alive keep the event stream from being cached and the connection open
        // between polls.
        Response.Headers.Append("Cache-Control", "no-cache");
        Response.Headers.Append("Connection", "keep-alive");
        // Asks proxies that honor this header not to buffer, so events reach the browser as they
        // are written.
        Response.Headers.Append("X-Accel-Buffering", "no");
        // Flushing at once sends the headers, so the client sees the stream open before the first
        // poll finishes.
        await Response.Body.FlushAsync(cancellationToken);

        _logger.LogInformation("Auto-scan SSE connection opened");

        try
        {
            // Poll for auto-scanned images
            while (!cancellationToken.IsCancellationRequested)
            {
                // Every poll first checks the connection; a disconnect ends the stream with one
                // "error" event.
                if (!await _pipeClient.IsDesktopAppConnectedAsync())
                {
                    await WriteSseEventAsync("error", "{\"error\":\"Desktop application disconnected\"}", cancellationToken);
                    break;
                }

                try
                {
                    var command = new RALDANOScanCommand
                    {
                        CommandType = RALDANOCommandType.GetAutoScannedImages,
                        TimeoutMs = 5000
                    };

                    // Counts images relayed as raw chunks; if it stays zero the inline images in
                    // the final response are used instead.
                    var chunkedImages = 0;

                    // Each announced image is relayed as its own SSE "image" event
                    // as soon as its chunk is read.
                    var response = await _pipeClient.SendChunkedCommandAsync(command, async r =>
                    {
                        // Reads one raw chunk per announced image, e.g. ImageCount 3 means three
                        // chunk reads and three "image" events.
                        if (!r.Success || r.ImageCount <= 0)
                        {
                            return;
                        }

                        for (var i = 0; i < r.ImageCount; i++)
                        {
                            await WriteSseImageChunkAsync(cancellationToken);
                            chunkedImages++;
                        }
                    }, cancellationToken);

                    // Fall back to images carried inline in the response.
                    if (chunkedImages == 0 && response.Success && response.Images is not null)
                    {
                        // Each inline image becomes one "image" event with its fields serialized
                        // as JSON; the format enum name is lowercased.
                        foreach (var image in response.Images)
                        {
                            var data = JsonSerializer.Serialize(new
                            {
                                imageData = image.Base64Data,
                                mimeType = image.MimeType,
                                format = image.Format.ToString().ToLower(),
                                width = image.Width,
                                height = image.Height,
                                pageNumber = image.PageNumber,
                                resolution = image.Resolution,
                                fileSize = image.FileSizeBytes,
                                ocrText = image.OcrText,
                                barcodes = image.Barcodes
                            });

                            await WriteSseEventAsync("image", data, cancellationToken);
                        }
                    }

                    // When the desktop reports auto-scan as off, the client gets a "disabled"
                    // event and the stream ends.
                    if (response.ScannerStatus is not null && !response.ScannerStatus.AutoScanEnabled)
                    {
                        await WriteSseEventAsync("disabled", "{\"message\":\"Auto-scan was disabled\"}", cancellationToken);
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other poll errors are sent to the client as "error" events and polling
                    // continues, so a lasting failure produces an error event on every cycle.
                    _logger.LogWarning(ex, "Auto-scan SSE poll error");
                    var error = JsonSerializer.Serialize(new { error = ex.Message });
                    await WriteSseEventAsync("error", error, cancellationToken);
                }

                // On cancellation Task.Delay throws OperationCanceledException, which the outer
                // catch treats as a client disconnect.
                await Task.Delay(500, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected
        }
        finally
        {
            _logger.LogInformation("Auto-scan SSE connection closed");
        }
    }

    /// <summary>
    /// Relays the desktop's next raw chunk onto the SSE response as an "image" event.
    /// </summary>
    private async Task WriteSseImageChunkAsync(CancellationToken cancellationToken)
    {
        // The second tuple element is ignored; the chunk stream is disposed as soon as its bytes
        // are copied.
        var (chunkStream, _) = await _pipeClient.ReadRawChunkAsync(cancellationToken);
        using (chunkStream)
        {
            // The raw chunk goes out as a single SSE data field between the prefix and the
            // blank-line terminator, so it has to hold no line breaks for the client to read it as
            // one event.
            await Response.Body.WriteAsync(SseImagePrefix, cancellationToken);
            await chunkStream.CopyToAsync(Response.Body, bufferSize: 81920, cancellationToken);
            await Response.Body.WriteAsync(SseEventTerminator, cancellationToken);
        }

        // Flushing after each image pushes it to the client instead of leaving it in a server or
        // proxy buffer.
        await Response.Body.FlushAsync(cancellationToken);
    }

    private async Task WriteSseEventAsync(string eventType, string data, CancellationToken cancellationToken)
    {
        // Data is sent as a single data line; JSON from JsonSerializer with default options
        // contains no line breaks, so it stays one event.
        var message = $"event: {eventType}\ndata: {data}\n\n";
        await Response.WriteAsync(message, cancellationToken);
        await Response.Body.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// The u8 literals are UTF-8 bytes copied once into arrays that are reused for every image
    /// event.
    /// </summary>
    private static readonly byte[] SseImagePrefix = "event: image\ndata: "u8.ToArray();
    private static readonly byte[] SseEventTerminator = "\n\n"u8.ToArray();

    /// <summary>
    /// Echoes the request's CommandId and Method so the client can match the error to its command;
    /// the message is placed in the session status's Detected field with session state "error".
    /// </summary>
    private static RALDANOTwainDirectResponse CreateErrorResponse(RALDANOTwainDirectRequest request, string code, string message)
    {
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = false,
                Code = code,
                Session = new RALDANOTwainDirectSession
                {
                    State = "error",
                    Status = new RALDANOTwainDirectSessionStatus
                    {
                        Success = false,
                        Detected = message
                    }
                }
            }
        };
    }
}

#region Request Models

public class RALDANOSimpleScanRequest
{
    /// <summary>
    /// Defaults to empty, so a body without a scanner name fails the check in Scan and gets 400.
    /// </summary>
    public string ScannerName { get; set; } = string.Empty;
    /// <summary>
    /// Null is allowed; Scan then uses a default parameter object.
    /// </summary>
    public RALDANOScanParameters? Parameters { get; set; }
}

public class RALDANOCancelRequest
{
    /// <summary>
    /// Null is allowed; CancelScan then sends an empty string as the request ID.
    /// </summary>
    public string? RequestId { get; set; }
}

public class RALDANOAutoScanRequest
{
    /// <summary>
    /// When this or the whole body is null, EnableAutoScan sends a default parameter object.
    /// </summary>
    public RALDANOScanParameters? Parameters { get; set; }
}

#endregion
