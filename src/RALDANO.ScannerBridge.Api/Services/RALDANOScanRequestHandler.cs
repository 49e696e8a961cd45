/*
 * Translates TWAIN Direct style requests and simple scan calls into scan commands sent over an
 * injected scanner transport, then shapes the replies into TWAIN Direct responses or JSON streamed
 * straight to an output stream. HandleTwainDirectRequestAsync picks a private handler from the
 * lower-cased method name and turns any exception into an INTERNAL_ERROR response. A session id
 * and scanner name are kept in instance fields: createsession sets them, closesession clears them,
 * and startcapturing needs the scanner name, so createsession has to come first. The streaming
 * paths send a chunked scan command and, inside the transport's callback, write hand-built JSON
 * punctuation around raw image chunks read from the same transport. ScanAsync wraps each scan in
 * OpenSource and CloseSource commands.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RALDANO.ScannerBridge.Api.Interfaces;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RALDANO.ScannerBridge.Api.Services;

/// <summary>
/// Scan Request Handler Implementation
/// Handles TWAIN Direct API requests and translates them to scanner commands
/// </summary>
public class RALDANOScanRequestHandler : IASWCNScanRequestHandler
{
    /// <summary>
    /// Every scanner operation goes through this transport: SendCommandAsync for single replies,
    /// SendChunkedCommandAsync plus ReadRawChunkAsync for streamed scans.
    /// </summary>
    private readonly IASWCNScannerTransport _pipeClient;
    private readonly ILogger<RALDANOScanRequestHandler> _logger;
    /// <summary>
    /// Only RequestTimeoutMs is read from these settings, by ScanAsync; the streaming paths take
    /// their timeout from the request parameters instead.
    /// </summary>
    private readonly RALDANOServiceSettings _settings;

    // Session state (for TWAIN Direct API compatibility)
    private string? _currentSessionId;
    /// <summary>
    /// Scanner name recorded by a successful createsession and used by startcapturing as the source
    /// to scan; it is set and cleared together with _currentSessionId.
    /// </summary>
    private string? _currentScannerName;

    /// <summary>
    /// settings.Value is read once here, so the handler keeps the options snapshot it was built
    /// with.
    /// </summary>
    public RALDANOScanRequestHandler(
        IASWCNScannerTransport pipeClient,
        ILogger<RALDANOScanRequestHandler> logger,
        IOptions<RALDANOServiceSettings> settings)
    {
        _pipeClient = pipeClient;
        _logger = logger;
        _settings = settings.Value;
    }

    /// <inheritdoc />
    public async Task<RALDANOTwainDirectResponse> HandleTwainDirectRequestAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Handling TWAIN Direct request: {Method}", request.Method);

        // Times the whole dispatch including the transport round trip; the elapsed time is logged
        // only when no exception escapes.
        var sw = Stopwatch.StartNew();

        try
        {
            // Matching is case-insensitive because the method is lower-cased first, so
            // "OpenSource" reaches the "opensource" arm; a null Method yields null and falls to
            // the default arm, giving UNKNOWN_METHOD.
            var response = request.Method?.ToLowerInvariant() switch
            {
                "infoex" => await HandleInfoExAsync(request, cancellationToken),
                "getsources" => await HandleGetSourcesAsync(request, cancellationToken),
                "getcapabilities" => await HandleGetCapabilitiesAsync(request, cancellationToken),
                "getstatus" => await HandleGetStatusAsync(request, cancellationToken),
                "opensource" => await HandleOpenSourceAsync(request, cancellationToken),
                "closesource" => await HandleCloseSourceAsync(request, cancellationToken),
                "createsession" => await HandleCreateSessionAsync(request, cancellationToken),
                "getsession" => await HandleGetSessionAsync(request, cancellationToken),
                "waitforevents" => await HandleWaitForEventsAsync(request, cancellationToken),
                "sendtask" => await HandleSendTaskAsync(request, cancellationToken),
                "startcapturing" => await HandleStartCapturingAsync(request, cancellationToken),
                "readimageblock" => await HandleReadImageBlockAsync(request, cancellationToken),
                "readimageblockmeta" => await HandleReadImageBlockMetaAsync(request, cancellationToken),
                "releaseimageblocks" => await HandleReleaseImageBlocksAsync(request, cancellationToken),
                "stopcapturing" => await HandleStopCapturingAsync(request, cancellationToken),
                "closesession" => await HandleCloseSessionAsync(request, cancellationToken),
                _ => CreateErrorResponse(request, "UNKNOWN_METHOD", $"Unknown method: {request.Method}")
            };

            sw.Stop();
            _logger.LogInformation(
                "TWAIN Direct request {Method} completed in {ElapsedMs}ms",
                request.Method, sw.ElapsedMilliseconds);

            return response;
        }
        catch (Exception ex)
        {
            // Catches every exception from handlers or the transport, cancellation included, and
            // returns it as an INTERNAL_ERROR response carrying ex.Message instead of rethrowing.
            _logger.LogError(ex, "Error handling TWAIN Direct request {Method}", request.Method);
            return CreateErrorResponse(request, "INTERNAL_ERROR", ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<List<RALDANOScannerInfo>> GetScannersAsync(CancellationToken cancellationToken = default)
    {
        // GetSources carries no source name; the transport reply lists every source it reports.
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetSources
        };

        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);
        // A null source list becomes an empty list, so handlers can call Select on it without a
        // null check.
        return response.AvailableSources ?? new List<RALDANOScannerInfo>();
    }

    /// <inheritdoc />
    public async Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string scannerName, CancellationToken cancellationToken = default)
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetCapabilities,
            SourceName = scannerName
        };

        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);
        // A missing capabilities object becomes a default-constructed one, so callers read its
        // default flags and lists rather than null.
        return response.Capabilities ?? new RALDANOScannerCapabilities();
    }

    /// <inheritdoc />
    public async Task<RALDANOScannerStatus> GetStatusAsync(string key = "", CancellationToken cancellationToken = default)
    {
        // The key, empty by default, is forwarded as the command's ActivationKey.
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.GetStatus,
            ActivationKey = key
        };

        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);
        return response.ScannerStatus ?? new RALDANOScannerStatus();
    }

    /// <inheritdoc />
    public async Task<RALDANOScanResponse> ScanAsync(string scannerName, RALDANOScanParameters parameters, CancellationToken cancellationToken = default)
    {
        // First open the source
        var openCommand = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenSource,
            SourceName = scannerName
        };

        // When the open fails its response is returned as the scan result and no CloseSource is
        // sent, since the try/finally is only entered after a successful open.
        var openResponse = await _pipeClient.SendCommandAsync(openCommand, cancellationToken);
        if (!openResponse.Success)
        {
            return openResponse;
        }

        // The finally block sends CloseSource whether the scan succeeds, fails, throws or is
        // cancelled.
        try
        {
            // Perform the scan
            var scanCommand = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.Scan,
                SourceName = scannerName,
                Parameters = parameters,
                TimeoutMs = _settings.RequestTimeoutMs
            };

            // The timeout comes from the service settings here, unlike the streaming scans, which
            // derive it from RequestTimeoutSeconds.
            return await _pipeClient.SendCommandAsync(scanCommand, cancellationToken);
        }
        finally
        {
            // Close the source
            var closeCommand = new RALDANOScanCommand
            {
                CommandType = RALDANOCommandType.CloseSource
            };

            // CancellationToken.None keeps a cancelled caller from skipping the close; the close
            // reply is ignored, but an exception thrown here replaces the scan's result or
            // exception.
            await _pipeClient.SendCommandAsync(closeCommand, CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public async Task CancelScanAsync(string requestId, CancellationToken cancellationToken = default)
    {
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.CancelScan,
            RequestId = requestId
        };

        // The transport's reply is discarded, so the caller gets no indication whether the cancel
        // took effect.
        await _pipeClient.SendCommandAsync(command, cancellationToken);
    }

    #region TWAIN Direct Handlers

    private async Task<RALDANOTwainDirectResponse> HandleInfoExAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Source details go into Results.Scanners; Model fills both Description and Model,
        // Manufacturer becomes Vendor and DriverVersion becomes Version.
        var scanners = await GetScannersAsync(cancellationToken);

        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Scanners = scanners.Select(s => new RALDANOTwainDirectScannerInfo
                {
                    Name = s.Name,
                    Description = s.Model,
                    Vendor = s.Manufacturer,
                    Model = s.Model,
                    SerialNumber = s.SerialNumber,
                    Version = s.DriverVersion
                }).ToList()
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> HandleGetSourcesAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        var scanners = await GetScannersAsync(cancellationToken);

        // Unlike infoex, the sources go into Data["availableSources"] as anonymous objects whose
        // property names come from the ScannerInfo members.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success"
            },
            Data = new Dictionary<string, object?>
            {
                ["availableSources"] = scanners.Select(s => new
                {
                    s.Name,
                    s.Manufacturer,
                    s.Model,
                    s.IsOnline,
                    s.HasFeeder,
                    s.HasFlatbed,
                    s.SupportsDuplex
                }).ToList()
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> HandleGetCapabilitiesAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Params may be null; a null or empty source name is rejected before any command is sent.
        var scannerName = request.Params?.SourceName;
        if (string.IsNullOrEmpty(scannerName))
        {
            return CreateErrorResponse(request, "INVALID_PARAMETER", "Source name is required");
        }

        var caps = await GetCapabilitiesAsync(scannerName, cancellationToken);

        // Unit types follow the capability flags in a fixed order: both flags true gives
        // ["Flatbed","Feeder"], neither gives an empty list.
        var unitType = new List<string>();
        if (caps.SupportsFlatbed)
            unitType.Add("Flatbed");
        if (caps.SupportsFeeder)
            unitType.Add("Feeder");

        var response = new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method
        };
        response.Results = new RALDANOTwainDirectResults
        {
            Success = true,
            Code = "success"
        };

        // Color modes are sent as names; any enum value outside the three known ones is reported
        // as "Color", and a null mode list stays null in the output.
        response.Data = new Dictionary<string, object?>
        {
            ["capabilities"] = new
            {
                resolutions = caps.SupportedResolutions,
                colorModes = caps.SupportedColorModes?.Select(cm => cm switch
                {
                    RALDANOColorMode.Color => "Color",
                    RALDANOColorMode.Grayscale => "Grayscale",
                    RALDANOColorMode.BlackAndWhite => "BlackAndWhite",
                    _ => "Color"
                }).ToList(),
                unitType,
                duplex = caps.SupportsDuplex,
                feeder = caps.SupportsFeeder,
                flatbed = caps.SupportsFlatbed,
                autoDeskew = caps.SupportsAutoDeskew,
                autoRotate = caps.SupportsAutoRotate,
                autoCrop = caps.SupportsAutoCrop,
                maxWidth = caps.MaxWidthInches,
                maxHeight = caps.MaxHeightInches,
                pageSizes = caps.SupportedPageSizes
            }
        };

        return response;
    }

    private async Task<RALDANOTwainDirectResponse> HandleGetStatusAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Sends GetStatus without setting ActivationKey, whereas GetStatusAsync always sets it, to
        // an empty string by default.
        var command = new RALDANOScanCommand { CommandType = RALDANOCommandType.GetStatus };
        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);

        // The result code mirrors the transport's Success flag, and every status flag falls back
        // to false when ScannerStatus is null.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = response.Success,
                Code = response.Success ? "success" : "error"
            },
            Data = new Dictionary<string, object?>
            {
                ["scannerStatus"] = new
                {
                    online = response.ScannerStatus?.IsOnline ?? false,
                    paperLoaded = response.ScannerStatus?.IsPaperLoaded ?? false,
                    sourceOpen = response.ScannerStatus?.IsSourceOpen ?? false,
                    ocrEnabled = response.ScannerStatus?.OCREnabled ?? false,
                    currentSource = response.ScannerStatus?.CurrentSourceName
                }
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> HandleOpenSourceAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        var sourceName = request.Params?.SourceName;
        // Same required-name check as getcapabilities; nothing is sent for a null or empty name.
        if (string.IsNullOrEmpty(sourceName))
        {
            return CreateErrorResponse(request, "INVALID_PARAMETER", "Source name is required");
        }

        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenSource,
            SourceName = sourceName
        };

        // Opening here does not touch the session fields, so startcapturing still needs a
        // createsession.
        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);

        // On success the message names the opened source; on failure it is the transport's message
        // or a fixed fallback text.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = response.Success,
                Code = response.Success ? "success" : "error"
            },
            Data = new Dictionary<string, object?>
            {
                ["message"] = response.Success ? $"Opened {sourceName}" : (response.Message ?? "Failed to open source")
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> HandleCloseSourceAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Closes whatever source is open without naming it and, unlike closesession, leaves the
        // session fields set.
        var command = new RALDANOScanCommand { CommandType = RALDANOCommandType.CloseSource };
        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);

        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = response.Success,
                Code = response.Success ? "success" : "error"
            }
        };
    }

    /// <inheritdoc />
    public async Task StreamScanToHttpAsync(
        RALDANOTwainDirectRequest request,
        Stream outputStream,
        CancellationToken cancellationToken)
    {
        // Parameters come from the flat request params through BuildScanParameters, not from a
        // TWAIN Direct task.
        var parameters = BuildScanParameters(request);

        // A RequestTimeoutSeconds of 0 or below becomes int.MaxValue milliseconds; 30 becomes
        // 30000. The seconds-times-1000 product fits an int only up to 2,147,483 seconds.
        const int HardTimeoutMs = int.MaxValue;
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.Scan,
            Parameters = parameters,
            TimeoutMs = parameters.RequestTimeoutSeconds <= 0
                ? HardTimeoutMs
                : parameters.RequestTimeoutSeconds * 1000
        };

        // The callback receives the scan response header and, while writing, reads page chunks
        // from the same transport one per page in order, so all the JSON and image bytes are
        // produced inside it.
        await _pipeClient.SendChunkedCommandAsync(command, async (response) =>
        {
            await WriteTwainDirectScanAsync(request, response, outputStream, cancellationToken);
        }, cancellationToken);
    }

    private async Task WriteTwainDirectScanAsync(
        RALDANOTwainDirectRequest request,
        RALDANOScanResponse response,
        Stream outputStream,
        CancellationToken cancellationToken)
    {
        // ImageCount is the authoritative scan count;
        // fall back to Images.Count when it is not set
        int imageCount = response.ImageCount > 0 ? response.ImageCount
            : (response.Images?.Count ?? 0);
        // Output needs both Success and a positive count. ImageCount above zero selects raw-chunk
        // mode: ImageCount 3 reads three chunks from the transport. Otherwise the pages come from
        // Images: ImageCount 0 with two Images writes two JSON objects.
        var hasImages = response.Success && imageCount > 0;

        // The writer emits only the envelope; commas, image bodies and closing brackets are
        // written directly to the stream, so the writer is flushed before any direct write to keep
        // the bytes in order.
        await using var jsonWriter = new Utf8JsonWriter(outputStream);

        // Pipe each image individually to avoid buffering all images in memory simultaneously
        if (hasImages)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WriteString("commandId", request.CommandId);
            jsonWriter.WriteString("method", request.Method);
            jsonWriter.WriteStartObject("results");
            jsonWriter.WriteBoolean("success", true);
            jsonWriter.WriteString("code", "success");
            jsonWriter.WriteEndObject();
            jsonWriter.WritePropertyName("data");
            // Raw, unvalidated fragment that opens the data object and its images array; both stay
            // open here and are closed by the direct "]}}" write after the loop.
            jsonWriter.WriteRawValue("{\"images\":[", true);
            // Flushes the envelope to the stream before image bytes are written to it directly;
            // without this the buffered envelope would land after the images.
            await jsonWriter.FlushAsync(cancellationToken);

            for (int i = 0; i < imageCount; i++)
            {
                // Separators go straight to the stream because the writer is not tracking the
                // array elements, so no comma precedes the first image.
                if (i > 0)
                    await outputStream.WriteAsync(","u8.ToArray(), cancellationToken);

                // Uses the same mode test as the count: raw chunks when the response announced
                // ImageCount, inline Images otherwise.
                if (response.ImageCount > 0)
                {
                    // Read the next raw chunk (JPEG or PNG) for this page and write inline
                    await WriteRawChunkToStreamAsync(outputStream, cancellationToken);

                    _logger.LogDebug("Streamed page {Page}/{Total} to HTTP response", i + 1, imageCount);
                }
                else
                {
                    // Inline mode serialises each image object, then clears its Base64Data so the
                    // string no longer holds a reference to the encoded image.
                    var image = response.Images[i];
                    await WriteImageToStreamAsync(outputStream, image, cancellationToken);
                    image.Base64Data = string.Empty;
                }
            }

            // Closes, in order, the images array, the data object and the root object opened
            // before the loop.
            await outputStream.WriteAsync("]}}"u8.ToArray(), cancellationToken);
            await outputStream.FlushAsync(cancellationToken);
        }
        else
        {
            // Failed or empty scan — write the error response
            jsonWriter.WriteStartObject();
            // Reached both for a failed scan and for a successful one with zero images; either way
            // the code is SCAN_FAILED and the message goes into results.session.status.detected.
            // The four end calls close status, session, results and the root.
            jsonWriter.WriteString("commandId", request.CommandId);
            jsonWriter.WriteString("method", request.Method);
            jsonWriter.WriteStartObject("results");
            jsonWriter.WriteBoolean("success", false);
            jsonWriter.WriteString("code", "SCAN_FAILED");
            jsonWriter.WriteStartObject("session");
            jsonWriter.WriteString("state", "ready");
            jsonWriter.WriteStartObject("status");
            jsonWriter.WriteBoolean("success", false);
            jsonWriter.WriteString("detected", response.Message ?? "Scan failed");
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();
            // The whole error body is still buffered in the writer, so this flush is what puts it
            // on the stream.
            await jsonWriter.FlushAsync(cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task StreamSimpleScanToHttpAsync(
        string sourceName,
        RALDANOScanParameters parameters,
        Stream outputStream,
        Action<RALDANOScanResponse>? onResponse,
        CancellationToken cancellationToken)
    {
        // Same timeout rule as StreamScanToHttpAsync: 0 or below means int.MaxValue milliseconds,
        // otherwise seconds times 1000.
        const int HardTimeoutMs = int.MaxValue;
        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.Scan,
            SourceName = sourceName,
            Parameters = parameters,
            TimeoutMs = parameters.RequestTimeoutSeconds <= 0
                ? HardTimeoutMs
                : parameters.RequestTimeoutSeconds * 1000
        };

        await _pipeClient.SendChunkedCommandAsync(command, async (response) =>
        {
            // The caller's hook sees the response before any body bytes are written for it.
            onResponse?.Invoke(response);
            await WriteScanResponseAsync(response, outputStream, cancellationToken);
        }, cancellationToken);
    }

    private async Task WriteScanResponseAsync(
        RALDANOScanResponse response,
        Stream outputStream,
        CancellationToken cancellationToken)
    {
        // Same count rule as the TWAIN Direct stream: ImageCount wins when positive, else
        // Images.Count, else 0.
        int imageCount = response.ImageCount > 0 ? response.ImageCount : (response.Images?.Count ?? 0);
        var hasImages = response.Success && imageCount > 0;

        await using var jsonWriter = new Utf8JsonWriter(outputStream);
        // The root object is opened through the writer but closed by the closing bytes written
        // after the images.
        jsonWriter.WriteStartObject();

        jsonWriter.WriteBoolean("success", response.Success);
        jsonWriter.WriteString("status", response.Status.ToString());
        // A null Message is written as a JSON null.
        jsonWriter.WriteString("message", response.Message);

        jsonWriter.WritePropertyName("images");
        // The array is opened even when nothing will be written, so a failed or empty scan still
        // yields "images":[].
        jsonWriter.WriteRawValue("[", skipInputValidation: true);
        await jsonWriter.FlushAsync(cancellationToken);

        if (hasImages)
        {
            for (int i = 0; i < imageCount; i++)
            {
                if (i > 0)
                {
                    await outputStream.WriteAsync(","u8.ToArray(), cancellationToken);
                }

                if (response.ImageCount > 0)
                {
                    // Read the raw binary chunk for this image (JPEG or PNG)
                    await WriteRawChunkToStreamAsync(outputStream, cancellationToken);
                }
                else
                {
                    var image = response.Images[i];
                    await WriteImageToStreamAsync(outputStream, image, cancellationToken);
                    image.Base64Data = string.Empty;
                }
            }
        }

        // Close images array + write metadata
        byte[] closeImages = Encoding.UTF8.GetBytes(
            $"],\"imageCount\":{imageCount},\"elapsedMs\":{response.ElapsedMs}}}");
        // With imageCount 2 and ElapsedMs 1500 the bytes are ],"imageCount":2,"elapsedMs":1500}.
        // The count is written even when no images were streamed, so a failed response announcing
        // three images reports 3 beside an empty array.
        await outputStream.WriteAsync(closeImages, cancellationToken);
        await outputStream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the next raw binary chunk (JPEG or PNG) from the pipe and writes it to outputStream.
    /// The raw data flows directly to HTTP response without any UTF-8 re-encoding.
    /// </summary>
    private async Task WriteRawChunkToStreamAsync(
        Stream outputStream,
        CancellationToken cancellationToken)
    {
        // The next chunk on the transport belongs to the current page; the returned length is not
        // used, the stream's own end bounds the copy.
        var (chunkStream, length) = await _pipeClient.ReadRawChunkAsync(cancellationToken);
        // The chunk stream is disposed once its bytes are copied, before the next page's chunk is
        // read.
        await using (chunkStream)
        {
            // Prefer MemoryStream optimization (zero-copy)
            if (chunkStream is MemoryStream ms)
            {
                // Writes the underlying buffer from offset 0 up to Length, skipping a copy; the
                // stream's current Position is ignored.
                await outputStream.WriteAsync(ms.GetBuffer().AsMemory(0, (int)ms.Length), cancellationToken);
            }
            else
            {
                // Generic path: stream through a buffer
                var buffer = new byte[81920];
                int bytesRead;
                // Copies through an 81920-byte buffer until ReadAsync returns 0 at the end of the
                // chunk.
                while ((bytesRead = await chunkStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await outputStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                }
            }
        }

        // Flushing per page lets the client receive pages as each one is read rather than at the
        // end.
        await outputStream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Writes one image with its metadata as a JSON object to the output stream.
    /// </summary>
    private static async Task WriteImageToStreamAsync(
        Stream outputStream,
        RALDANOScannedImage image,
        CancellationToken cancellationToken)
    {
        // One image's JSON is built in memory first, so peak memory per page is the base64 text
        // plus its JSON copy, not the whole scan.
        using var buffer = new MemoryStream();
        await using var writer = new Utf8JsonWriter(buffer);
        WriteImageToJson(writer, image);
        await writer.FlushAsync(cancellationToken);

        // Rewinds after writing; without it CopyToAsync would start at the end and copy nothing.
        buffer.Position = 0;
        await buffer.CopyToAsync(outputStream, cancellationToken);
        await outputStream.FlushAsync(cancellationToken);
    }

    public static void WriteImageToJson(Utf8JsonWriter writer, RALDANOScannedImage image)
    {
        // Writes one image object; format is the enum name lower-cased with the current culture,
        // so Jpeg becomes "jpeg", and null strings such as OcrText are written as JSON null.
        writer.WriteStartObject();
        writer.WriteString("base64Data", image.Base64Data);
        writer.WriteString("mimeType", image.MimeType);
        writer.WriteString("format", image.Format.ToString().ToLower());
        writer.WriteNumber("width", image.Width);
        writer.WriteNumber("height", image.Height);
        writer.WriteNumber("pageNumber", image.PageNumber);
        writer.WriteNumber("resolution", image.Resolution);
        writer.WriteNumber("fileSizeBytes", image.FileSizeBytes);
        writer.WriteString("ocrText", image.OcrText);

        // The barcodes array is always present and is empty when the image has no barcode list.
        writer.WriteStartArray("barcodes");
        if (image.Barcodes != null)
        {
            foreach (var barcode in image.Barcodes)
            {
                writer.WriteStartObject();
                writer.WriteString("text", barcode.Text);
                writer.WriteString("barcodeType", barcode.BarcodeType);
                writer.WriteNumber("confidence", barcode.Confidence);
                writer.WriteString("parsedData", barcode.ParsedData);
                writer.WriteBoolean("isAamva", barcode.IsAamva);
                writer.WriteEndObject();
            }
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    private static RALDANOScanParameters BuildScanParameters(RALDANOTwainDirectRequest request)
    {
        // Unset or unknown values take defaults: resolution 300, Color, Simplex, Png, Auto page
        // size, Normal filter, JPEG quality 90, File transfer. Only OutputFormat is matched
        // case-insensitively; "DuplexLongEdge" maps to Duplex, and PaperSource is always Auto. A
        // timeout of 0 later means int.MaxValue milliseconds.
        return new RALDANOScanParameters
        {
            Resolution = request.Params?.Resolution ?? 300,
            ColorMode = request.Params?.ColorMode switch
            {
                "Color" => RALDANOColorMode.Color,
                "Grayscale" => RALDANOColorMode.Grayscale,
                "BlackAndWhite" => RALDANOColorMode.BlackAndWhite,
                _ => RALDANOColorMode.Color
            },
            DuplexMode = request.Params?.DuplexMode switch
            {
                "Simplex" => RALDANODuplexMode.Simplex,
                "Duplex" => RALDANODuplexMode.Duplex,
                "DuplexLongEdge" => RALDANODuplexMode.Duplex,
                "DuplexShortEdge" => RALDANODuplexMode.DuplexShortEdge,
                _ => RALDANODuplexMode.Simplex
            },
            PaperSource = RALDANOPaperSource.Auto,
            AutoRotate = request.Params?.AutoRotate ?? false,
            AutoDeskew = request.Params?.AutoDeskew ?? false,
            AutoCrop = request.Params?.AutoCrop ?? false,
            ImageFormat = request.Params?.OutputFormat?.ToLowerInvariant() switch
            {
                "png" => RALDANOImageFormat.Png,
                "jpeg" or "jpg" => RALDANOImageFormat.Jpeg,
                "tiff" or "tif" => RALDANOImageFormat.Tiff,
                "bmp" => RALDANOImageFormat.Bmp,
                _ => RALDANOImageFormat.Png
            },
            PageSize = request.Params?.PageSize switch
            {
                "Auto" => RALDANOPageSize.Auto,
                "A4" => RALDANOPageSize.A4,
                "A5" => RALDANOPageSize.A5,
                "A6" => RALDANOPageSize.A6,
                "B5" => RALDANOPageSize.B5,
                "Legal" => RALDANOPageSize.Legal,
                "Letter" => RALDANOPageSize.Letter,
                _ => RALDANOPageSize.Auto
            },
            BarcodeReadingEnabled = request.Params?.BarcodeReadingEnabled ?? false,
            BarcodeFilterLevel = request.Params?.BarcodeFilterLevel switch
            {
                "Low" => RALDANOBarcodeFilterLevel.Low,
                "Normal" => RALDANOBarcodeFilterLevel.Normal,
                "High" => RALDANOBarcodeFilterLevel.High,
                "VeryHigh" => RALDANOBarcodeFilterLevel.VeryHigh,
                _ => RALDANOBarcodeFilterLevel.Normal
            },
            RequestTimeoutSeconds = request.Params?.RequestTimeoutSeconds ?? 0,
            OCREnabled = request.Params?.OCREnabled ?? false,
            JpegQuality = request.Params?.JpegQuality ?? 90,
            TransferMode = request.Params?.TransferMode switch
            {
                "Native" => RALDANOTransferMode.Native,
                "Buffered" => RALDANOTransferMode.Buffered,
                _ => RALDANOTransferMode.File
            }
        };
    }

    private async Task<RALDANOTwainDirectResponse> HandleCreateSessionAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Session creation reads Params.Scanner, not the SourceName used by opensource and
        // getcapabilities.
        var scannerName = request.Params?.Scanner;
        if (string.IsNullOrEmpty(scannerName))
        {
            return CreateErrorResponse(request, "INVALID_PARAMETER", "Scanner name is required");
        }

        var command = new RALDANOScanCommand
        {
            CommandType = RALDANOCommandType.OpenSource,
            SourceName = scannerName
        };

        // The source is opened first; session fields are written only if that open succeeds.
        var response = await _pipeClient.SendCommandAsync(command, cancellationToken);

        if (response.Success)
        {
            // Each successful create makes a fresh GUID and replaces any earlier session and
            // scanner name without closing the earlier source.
            _currentSessionId = Guid.NewGuid().ToString();
            _currentScannerName = scannerName;

            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "success",
                    Session = new RALDANOTwainDirectSession
                    {
                        SessionId = _currentSessionId,
                        State = "ready",
                        Status = new RALDANOTwainDirectSessionStatus { Success = true }
                    }
                }
            };
        }

        // On failure the previous session fields, if any, are left unchanged.
        return CreateErrorResponse(request, "SESSION_CREATE_FAILED", response.Message ?? "Failed to create session");
    }

    private Task<RALDANOTwainDirectResponse> HandleGetSessionAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Only the session id is checked; the scanner name is assumed set alongside it.
        if (string.IsNullOrEmpty(_currentSessionId))
        {
            return Task.FromResult(CreateErrorResponse(request, "NO_SESSION", "No active session"));
        }

        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = _currentSessionId,
                    State = "ready"
                }
            }
        });
    }

    private async Task<RALDANOTwainDirectResponse> HandleWaitForEventsAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // TWAIN Direct long-polling: wait for scanner events
        // For simplicity, we check status and return immediately
        var status = await GetStatusAsync(string.Empty, cancellationToken);

        // State is "capturing" while the status reports busy and "ready" otherwise; without a
        // session the id is an empty string rather than an error.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = _currentSessionId ?? "",
                    State = status.IsBusy ? "capturing" : "ready"
                }
            }
        };
    }

    /// <summary>
    /// The submitted task is not stored; startcapturing reads its task from its own request params
    /// instead.
    /// </summary>
    private Task<RALDANOTwainDirectResponse> HandleSendTaskAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // TWAIN Direct task submission
        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = _currentSessionId ?? "",
                    State = "ready"
                }
            }
        });
    }

    private async Task<RALDANOTwainDirectResponse> HandleStartCapturingAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Without a scanner name from createsession no scan is attempted.
        if (string.IsNullOrEmpty(_currentScannerName))
        {
            return CreateErrorResponse(request, "NO_SESSION", "No active session");
        }

        // A null task, or one without actions, yields default scan parameters.
        var parameters = ConvertTwainDirectTaskToParameters(request.Params?.Task);
        // ScanAsync opens the session's source again and closes it afterwards, so the source is
        // closed once capture returns while the session fields stay set.
        var response = await ScanAsync(_currentScannerName, parameters, cancellationToken);

        if (response.Success)
        {
            // All images are returned inline: blocks are numbered from 1, each marked LastPart,
            // and SheetCount and ImageCount both equal Images.Count.
            return new RALDANOTwainDirectResponse
            {
                CommandId = request.CommandId,
                Method = request.Method,
                Results = new RALDANOTwainDirectResults
                {
                    Success = true,
                    Code = "success",
                    Session = new RALDANOTwainDirectSession
                    {
                        SessionId = _currentSessionId ?? "",
                        State = "capturing"
                    },
                    ImageBlocks = response.Images.Select((img, idx) => new RALDANOTwainDirectImageBlock
                    {
                        ImageBlockNum = idx + 1,
                        LastPart = true,
                        ImageData = img.Base64Data,
                        MimeType = img.MimeType
                    }).ToList(),
                    Metadata = new RALDANOTwainDirectMetadata
                    {
                        SheetCount = response.Images.Count,
                        ImageCount = response.Images.Count,
                        Resolution = parameters.Resolution
                    }
                }
            };
        }

        return CreateErrorResponse(request, "CAPTURE_FAILED", response.Message ?? "Scan failed");
    }

    private Task<RALDANOTwainDirectResponse> HandleReadImageBlockAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // Image blocks are returned inline in startCapturing response
        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success"
            }
        });
    }

    /// <summary>
    /// Like readimageblock, this and releaseimageblocks return bare success without contacting the
    /// transport, since blocks were already delivered inline.
    /// </summary>
    private Task<RALDANOTwainDirectResponse> HandleReadImageBlockMetaAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success"
            }
        });
    }

    private Task<RALDANOTwainDirectResponse> HandleReleaseImageBlocksAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success"
            }
        });
    }

    /// <summary>
    /// Reports the blocks as drained, since startcapturing returned them all inline; nothing is
    /// sent to the scanner.
    /// </summary>
    private Task<RALDANOTwainDirectResponse> HandleStopCapturingAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    SessionId = _currentSessionId ?? "",
                    State = "ready",
                    ImageBlocksDrained = true
                }
            }
        });
    }

    private async Task<RALDANOTwainDirectResponse> HandleCloseSessionAsync(
        RALDANOTwainDirectRequest request,
        CancellationToken cancellationToken)
    {
        // The close reply is ignored, so the fields below are cleared even if the close failed; if
        // the send throws they stay set and the dispatcher returns INTERNAL_ERROR.
        var command = new RALDANOScanCommand { CommandType = RALDANOCommandType.CloseSource };
        await _pipeClient.SendCommandAsync(command, cancellationToken);

        _currentSessionId = null;
        _currentScannerName = null;

        // The response carries the "noSession" state and no session id.
        return new RALDANOTwainDirectResponse
        {
            CommandId = request.CommandId,
            Method = request.Method,
            Results = new RALDANOTwainDirectResults
            {
                Success = true,
                Code = "success",
                Session = new RALDANOTwainDirectSession
                {
                    State = "noSession"
                }
            }
        };
    }

    /// <summary>
    /// Later entries overwrite earlier ones: every source resets PaperSource and every pixel format
    /// resets Resolution and ColorMode, so with a flatbed source then a feeder source the result is
    /// Feeder. Unknown sources give Auto and unknown pixel formats give Color.
    /// </summary>
    private RALDANOScanParameters ConvertTwainDirectTaskToParameters(RALDANOTwainDirectTask? task)
    {
        var parameters = new RALDANOScanParameters();

        // Without actions the parameters keep whatever defaults RALDANOScanParameters sets.
        if (task?.Actions == null) return parameters;

        foreach (var action in task.Actions)
        {
            if (action.Streams == null) continue;

            foreach (var stream in action.Streams)
            {
                if (stream.Sources == null) continue;

                foreach (var source in stream.Sources)
                {
                    parameters.PaperSource = source.Source?.ToLowerInvariant() switch
                    {
                        "flatbed" => RALDANOPaperSource.Flatbed,
                        "feederfront" or "feederrear" or "feeder" => RALDANOPaperSource.Feeder,
                        _ => RALDANOPaperSource.Auto
                    };

                    if (source.PixelFormats != null)
                    {
                        foreach (var pf in source.PixelFormats)
                        {
                            parameters.Resolution = pf.Resolution;
                            parameters.ColorMode = pf.PixelFormat?.ToLowerInvariant() switch
                            {
                                "bw1" => RALDANOColorMode.BlackAndWhite,
                                "gray8" => RALDANOColorMode.Grayscale,
                                "rgb24" => RALDANOColorMode.Color,
                                _ => RALDANOColorMode.Color
                            };
                        }
                    }
                }
            }
        }

        return parameters;
    }

    /// <summary>
    /// Every error reports session state "ready" with the message in status.detected and no session
    /// id, even for NO_SESSION and SESSION_CREATE_FAILED.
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
                    State = "ready",
                    Status = new RALDANOTwainDirectSessionStatus
                    {
                        Success = false,
                        Detected = message
                    }
                }
            }
        };
    }

    #endregion
}
