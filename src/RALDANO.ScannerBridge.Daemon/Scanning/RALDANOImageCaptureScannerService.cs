/*
 * Lists the scanners that macOS Image Capture can see through a native shim library, holds one
 * open scanner session at a time, reports that scanner's capabilities, and runs scans whose pages
 * come back as image files with optional OCR text and barcodes. Variable-length answers from the
 * shim are fetched in two calls, first to learn the size and then to fill a buffer, then decoded
 * as UTF-8 and deserialized into DTOs. _openSource and _capabilities mirror the session that the
 * shim holds: they are set together when a source opens and cleared together on close, or when the
 * shim reports the session gone. A source must be opened first, by OpenSourceAsync or
 * GetCapabilitiesAsync, because ScanAsync throws without one. Each scan writes into its own
 * directory under the temporary folder, and SweepOrphanedSpoolFiles is meant to run once at
 * startup to remove directories left by an earlier run.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Scanning;
using RALDANO.ScannerBridge.Core.Services;
using Microsoft.Extensions.Logging;

namespace RALDANO.ScannerBridge.Daemon.Scanning
{
    /// <summary>
    /// <see cref="IASWCNScannerService"/> on top of macOS Image Capture, reached through
    /// the native shim library. Ambir scanners are always listed; scanners of other makes
    /// only while the third-party scanner licence is active.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public sealed class RALDANOImageCaptureScannerService : IASWCNScannerService
    {
        /// <summary>
        /// Every DllImport below binds to this one library name, so all native entry points come
        /// from the same shim.
        /// </summary>
        private const string Library = "libRALDANOScannerBridgeShim";

        /// <summary>
        /// Crop and deskew are a single driver feature: requesting either one enables both.
        /// </summary>
        private const string CropAndDeskewFeature = "CropAndDeskew";
        /// <summary>
        /// Matched ordinally against the device's VendorFeatures, and passed to the shim by this
        /// exact name when auto-rotate is requested.
        /// </summary>
        private const string AutoRotateFeature = "AutoRotate";

        /// <summary>
        /// Passed to the shim for both opening and closing a session: 15000 ms is 15 seconds.
        /// </summary>
        private const int SessionTimeoutMs = 15000;
        /// <summary>
        /// Used when RequestTimeoutSeconds is zero or negative: 300000 ms is five minutes.
        /// </summary>
        private const int DefaultScanTimeoutMs = 300000;

        /// <summary>
        /// A device whose UsbVendorId appears here is listed whatever the licence state, and is the
        /// only kind given a non-empty Manufacturer.
        /// </summary>
        private static readonly int[] AmbirVendorIds = { 7628, 8428 };

        /// <summary>
        /// Property names are matched case-insensitively, so the shim's JSON keys bind to the DTO
        /// properties whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly ILogger<RALDANOImageCaptureScannerService> _logger;
        /// <summary>
        /// Maps a USB vendor/product ID pair to a model name, or to null when the pair is unknown;
        /// used both for the advertised name and for matching requested names.
        /// </summary>
        private readonly RALDANOIcaModelCatalog _models;
        private readonly IASWCNOcrService _ocr;
        private readonly IASWCNBarcodeService _barcodes;

        // Kept here for reads — the session itself lives in the shim process.
        private string? _openSource;
        /// <summary>
        /// Non-null only while _openSource is set, because it is assigned right after _openSource
        /// and cleared everywhere _openSource is; it can still be null with a source open if
        /// reading the capabilities failed.
        /// </summary>
        private RALDANOIcaCapabilities? _capabilities;

        // ------------------------------------------------------------------ imports

        [DllImport(Library, EntryPoint = "raldano_scanner_device_count")]
        private static extern int DeviceCount(out int count);

        /// <summary>
        /// The buffer-returning imports share one pattern: a call with a null buffer and length 0
        /// reports the required size in needed, then a second call fills a buffer of that size.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_devices_json")]
        private static extern int DevicesJson(byte[] buffer, int bufferLen, out int needed);

        /// <summary>
        /// IsInitialized ignores the return code and decides only from the running flag.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_is_running")]
        private static extern int IsBrowserRunning(out int running);

        /// <summary>
        /// Callers check only the return code; the status written to the out parameter is
        /// discarded.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_open")]
        private static extern int SessionOpen(string deviceId, int timeoutMs, out int status);

        /// <summary>
        /// The return code is not checked by CloseSourceAsync, which clears local state either way.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_close")]
        private static extern int SessionClose(int timeoutMs);

        /// <summary>
        /// IsSourceOpen treats the session as alive only when this returns 0 and also reports a
        /// non-zero flag.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_session_open")]
        private static extern int NativeSessionOpen(out int open);

        [DllImport(Library, EntryPoint = "raldano_scanner_capabilities_json")]
        private static extern int CapabilitiesJson(byte[] buffer, int bufferLen, out int needed);

        /// <summary>
        /// pixelDataType and bitDepth come from MapColorMode, duplex is 0 or 1, vendorFeaturesOn is
        /// the comma-joined list or null, and format is the lower-case name from MapImageFormat;
        /// the pages and any error are read afterwards through ScanResultJson.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_scan")]
        private static extern int ScanNative(
            int resolution,
            int pixelDataType,
            int bitDepth,
            int duplex,
            string outputDir,
            int timeoutMs,
            string? vendorFeaturesOn,
            string format);

        /// <summary>
        /// ReadPixelSize trusts width and height only when this returns 0.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_image_dimensions")]
        private static extern int ImageDimensions(string imagePath, out int width, out int height);

        [DllImport(Library, EntryPoint = "raldano_scanner_scan_result_json")]
        private static extern int ScanResultJson(byte[] buffer, int bufferLen, out int needed);

        /// <summary>
        /// CancelScanAsync calls this and ignores its return code.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_cancel")]
        private static extern int CancelNative();

        /// <summary>
        /// IsPaperLoadedAsync trusts the loaded flag only when this returns 0.
        /// </summary>
        [DllImport(Library, EntryPoint = "raldano_scanner_paper_loaded")]
        private static extern int PaperLoadedNative(out int loaded);

        // ------------------------------------------------------------------

        /// <summary>
        /// Deletes spool directories a previous run left behind under the temporary folder.
        /// Call once, before requests can arrive.
        /// </summary>
        public void SweepOrphanedSpoolFiles()
        {
            // The same root that ScanAsync uses for its per-scan GUID directories.
            var root = Path.Combine(Path.GetTempPath(), SpoolRootName);
            if (!Directory.Exists(root))
            {
                return;
            }

            int directories = 0, files = 0;
            // Only the subdirectories are removed; a loose file directly under the root is left in
            // place.
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                // Each directory is handled in its own try, so one that cannot be removed is
                // logged and the remaining directories are still processed.
                try
                {
                    // Files are counted across nested subdirectories before the delete, for the
                    // log message only.
                    files += Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Count();
                    Directory.Delete(directory, recursive: true);
                    directories++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not remove orphaned spool directory {Dir}", directory);
                }
            }

            // Nothing is logged when no directory was removed.
            if (directories > 0)
            {
                _logger.LogInformation(
                    "Removed {Files} scanned page(s) in {Dirs} spool directory(ies) stranded by a previous run",
                    files, directories);
            }
        }

        /// <summary>
        /// Only stores the dependencies; no native call is made here, so the shim library is first
        /// loaded on the first member that calls into it.
        /// </summary>
        public RALDANOImageCaptureScannerService(
            ILogger<RALDANOImageCaptureScannerService> logger,
            RALDANOIcaModelCatalog models,
            IASWCNOcrService ocr,
            IASWCNBarcodeService barcodes)
        {
            _logger = logger;
            _models = models;
            _ocr = ocr;
            _barcodes = barcodes;
        }

        public bool IsInitialized
        {
            get
            {
                // The shim is asked on every read, with no caching, and the return code is
                // ignored.
                IsBrowserRunning(out var running);
                return running != 0;
            }
        }


        public bool IsSourceOpen
        {
            get
            {
                // Without a local session name the shim is not queried at all.
                if (_openSource == null)
                    return false;

                // Ask the shim instead of trusting the local name: a session that is gone
                // (for example an unplugged scanner) is cleared here.
                try
                {
                    // A non-zero result or a zero flag both fall through to the clearing below.
                    if (NativeSessionOpen(out var open) == 0 && open != 0)
                        return true;
                }
                catch (Exception ex)
                {
                    // When the call throws, the method returns false but keeps _openSource and
                    // _capabilities, so a later read asks the shim again.
                    _logger.LogWarning(ex, "Could not read session state from the shim");
                    return false;
                }

                _logger.LogInformation("Session for '{Source}' is gone (scanner unplugged?); clearing it", _openSource);
                _openSource = null;
                _capabilities = null;
                return false;
            }
        }

        /// <summary>
        /// This is the advertised name (the catalog name, or else Image Capture's name), not the
        /// device Id.
        /// </summary>
        public string? CurrentSourceName => _openSource;

        public string? LastError => null;

        /// <summary>
        /// Raised once per page by ScanAsync, after that page's OCR and barcode work; because those
        /// awaits use ConfigureAwait(false), handlers may run on a thread-pool thread.
        /// </summary>
        public event EventHandler<RALDANOScanProgressEventArgs>? ScanProgress;

        /// <summary>
        /// Every scanner Image Capture can see. Scanners of other makes are listed only
        /// while the third-party scanner licence is active; a device whose USB IDs are in
        /// the model catalog is advertised under the catalog's name.
        /// </summary>
        public Task<List<RALDANOScannerInfo>> GetSourcesAsync()
        {
            // The device list is read from the shim again on every call; any shim or JSON failure
            // yields an empty list, and therefore an empty result.
            var devices = ReadDevices();
            // The licence is read once per call, so a change takes effect at the next listing.
            var hasBarcode = LicenseHelper.ThirdPartyScannerActiveLicenceStatus;
            var results = new List<RALDANOScannerInfo>();

            foreach (var device in devices)
            {
                var isAmbir = AmbirVendorIds.Contains(device.UsbVendorId);

                if (!isAmbir && !hasBarcode)
                {
                    _logger.LogDebug(
                        "Hiding unlicensed third-party scanner: {Name} (VID 0x{Vid:x4})",
                        device.Name, device.UsbVendorId);
                    continue;
                }

                // Null when the catalog does not know this vendor/product pair.
                var modelName = _models.ResolveModelName(device.UsbVendorId, device.UsbProductId);

                // Logged only when the catalog gives a name that differs from Image Capture's.
                if (modelName != null && modelName != device.Name)
                {
                    _logger.LogInformation(
                        "Naming VID 0x{Vid:x4}/PID 0x{Pid:x4} '{Declared}' per the driver's model table; "
                            + "ImageCaptureCore reported '{Reported}'",
                        device.UsbVendorId, device.UsbProductId, modelName, device.Name);
                }

                // A device whose USB IDs are unknown keeps whatever Image Capture called it.
                var name = modelName ?? device.Name;

                // Feeder, flatbed and duplex are reported as false here because listing does not
                // open the device; GetCapabilitiesAsync reports the real values after opening it.
                results.Add(new RALDANOScannerInfo
                {
                    Name = name,
                    Manufacturer = isAmbir ? "Ambir Technology" : string.Empty,
                    Model = name,
                    SerialNumber = string.IsNullOrEmpty(device.Serial) ? null : device.Serial,
                    DriverVersion = device.ModuleVersion,
                    IsOnline = true, // presence in this list is what "online" means for IC
                    HasFeeder = false,
                    HasFlatbed = false,
                    SupportsDuplex = false
                });
            }

            // All the work, including the native calls, has already run synchronously on the
            // caller's thread.
            return Task.FromResult(results);
        }

        private List<RALDANOIcaDevice> ReadDevices()
        {
            // The status of this size probe is not checked; only needed decides whether the second
            // call is made.
            var status = DevicesJson(null, 0, out var needed);
            if (needed <= 2) // "[]"
                return new List<RALDANOIcaDevice>();

            // The buffer is exactly the reported size; DecodeUtf8 stops at the first zero byte, so
            // a terminator counted in needed is dropped.
            var buffer = new byte[needed];
            status = DevicesJson(buffer, buffer.Length, out var _);
            if (status != 0)
            {
                _logger.LogError("Reading the device list failed (shim result {Result})", status);
                return new List<RALDANOIcaDevice>();
            }

            var json = DecodeUtf8(buffer);

            try
            {
                // JSON null deserializes to null and is turned into an empty list.
                return JsonSerializer.Deserialize<List<RALDANOIcaDevice>>(json, Json) ?? new List<RALDANOIcaDevice>();
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught and treated as no devices; any other exception
                // propagates to the caller.
                _logger.LogError(ex, "Device list from the shim was not valid JSON: {Json}", json);
                return new List<RALDANOIcaDevice>();
            }
        }

        /// <summary>
        /// Completes at once: GetSourcesAsync and OpenSourceAsync already read the device list
        /// fresh from the shim on every call.
        /// </summary>
        public Task RefreshScannersAsync()
        {
            return Task.CompletedTask;
        }

        public async Task<bool> OpenSourceAsync(string sourceName)
        {
            var devices = ReadDevices();
            // The first match in the shim's order wins, so when two devices share a name, the
            // later one cannot be chosen by that name.
            var device = devices.FirstOrDefault(d =>
                string.Equals(d.Name, sourceName, StringComparison.OrdinalIgnoreCase) ||
                // Also accept the name the daemon advertises: the client asked for it by
                // that name, so refusing because ImageCaptureCore calls it something else
                // would leave every renamed scanner unusable.
                string.Equals(_models.ResolveModelName(d.UsbVendorId, d.UsbProductId), sourceName,
                              StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                _logger.LogWarning("No scanner named '{Name}' is present", sourceName);
                return false;
            }

            // The same naming rule as GetSourcesAsync, so the stored _openSource and
            // CurrentSourceName match the name in the listing.
            var resolved = _models.ResolveModelName(device.UsbVendorId, device.UsbProductId)
                           ?? device.Name;

            // If we think we hold a session, check that its device is still attached.
            if (_openSource != null)
            {
                // Presence is judged by advertised name rather than device Id, so a different
                // device with the same name counts as still present.
                var stillPresent = devices.Any(d =>
                    string.Equals(
                        _models.ResolveModelName(d.UsbVendorId, d.UsbProductId) ?? d.Name,
                        _openSource, StringComparison.OrdinalIgnoreCase));

                if (!stillPresent)
                {
                    _logger.LogInformation(
                        "'{Previous}' is no longer attached; dropping the stale session", _openSource);
                    _openSource = null;
                    _capabilities = null;
                }
            }

            // Reading IsSourceOpen asks the shim and may itself clear a session that has gone
            // away.
            if (IsSourceOpen)
            {
                // Example: a catalog-renamed scanner requested by its Image Capture name resolves
                // to the catalog name, matches here, and is reused without reopening, keeping the
                // cached capabilities.
                if (string.Equals(_openSource, resolved, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("'{Name}' is already open", resolved);
                    return true;
                }

                _logger.LogInformation("Switching from '{Current}' to '{Next}'", _openSource, resolved);
                // The old session is closed and local state cleared before the new open, so if
                // that open fails, no source is left open.
                await CloseSourceAsync();
            }

            // Off the caller's thread: opening blocks until the shim answers or times out.
            var opened = await Task.Run(() => SessionOpen(device.Id, SessionTimeoutMs, out var _));
            // Only the return code decides; the status written to the out parameter is discarded.
            if (opened != 0)
            {
                _logger.LogError("Opening '{Name}' failed (shim result {Result})", sourceName, opened);
                return false;
            }

            // The session counts as open even if ReadCapabilities returns null; in that case the
            // log below says flatbed and GetCapabilitiesAsync throws its second exception.
            _openSource = resolved;
            _capabilities = ReadCapabilities();
            _logger.LogInformation("Opened '{Name}' — {Unit}",
                sourceName, _capabilities?.IsFeeder == true ? "document feeder" : "flatbed");
            return true;
        }

        public async Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName)
        {
            // Capabilities are cached for the open session. The source is opened only when nothing
            // is cached or another source is open, and the cache is cleared wherever _openSource is.
            if ((_capabilities == null || !string.Equals(_openSource, sourceName, StringComparison.OrdinalIgnoreCase))
                && !await OpenSourceAsync(sourceName))
            {
                throw new InvalidOperationException($"Could not open '{sourceName}' to read its capabilities");
            }

            // Reached with null when OpenSourceAsync succeeded but reading the capabilities
            // failed.
            var caps = _capabilities
                ?? throw new InvalidOperationException($"Could not read the capabilities of '{sourceName}'");

            // Zero or negative dimensions make PageSizesFitting return only Unknown.
            double widthInches = caps.WidthInches;
            double heightInches = caps.HeightInches;

            // Only sizes that fit the maximum scan area the driver reported, plus Unknown as
            // the "not specified" option.
            var supportedPageSizes = PageSizesFitting(widthInches, heightInches);

            // SourceName echoes the caller's string, which may be Image Capture's name rather than
            // the advertised one.
            return new RALDANOScannerCapabilities
            {
                SourceName = sourceName,
                SupportedResolutions = caps.Resolutions,
                MinResolution = caps.Resolutions.Count > 0 ? caps.Resolutions.Min() : 0,
                MaxResolution = caps.Resolutions.Count > 0 ? caps.Resolutions.Max() : 0,
                SupportedColorModes = new List<RALDANOColorMode>
                {
                    RALDANOColorMode.BlackAndWhite, RALDANOColorMode.Grayscale, RALDANOColorMode.Color
                },
                SupportedDuplexModes = caps.SupportsDuplex
                    ? new List<RALDANODuplexMode> { RALDANODuplexMode.Simplex, RALDANODuplexMode.Duplex }
                    : new List<RALDANODuplexMode> { RALDANODuplexMode.Simplex },
                SupportedImageFormats = new List<RALDANOImageFormat>
                {
                    RALDANOImageFormat.Png, RALDANOImageFormat.Jpeg, RALDANOImageFormat.Tiff, RALDANOImageFormat.Bmp
                },
                SupportedPageSizes = supportedPageSizes,
                SupportsFeeder = caps.IsFeeder,
                SupportsFlatbed = !caps.IsFeeder,
                MaxWidthInches = widthInches,
                MaxHeightInches = heightInches,
                // Read from the vendor features the device advertised, never assumed.
                SupportsAutoDeskew = HasVendorFeature(caps, CropAndDeskewFeature),
                SupportsAutoCrop = HasVendorFeature(caps, CropAndDeskewFeature),
                SupportsAutoRotate = HasVendorFeature(caps, AutoRotateFeature),
                SupportsBlankPageRemoval = false,
                SupportedOcrLanguages = _ocr.SupportedLanguages.ToList()
            };
        }

        /// <summary>
        /// OCR is best-effort: a page that cannot be recognised comes back without
        /// OCRText rather than failing the scan, because the image itself is still good.
        /// </summary>
        private async Task<string?> RecognizeIfRequestedAsync(RALDANOScanParameters parameters, string path, int pageNumber)
        {
            // Checks run in order: OCR not requested, then no licence, then no engine; only the
            // licence case returns text.
            if (!parameters.OCREnabled)
                return null;

            // This message is returned as the page's OcrText, so the caller receives it in place
            // of recognised text.
            if (!LicenseHelper.OcrActiveLicenceStatus)
                return "Error No License Detected for OCR Output";

            if (!_ocr.IsAvailable)
            {
                _logger.LogWarning("OCR requested but no recognition engine is available");
                return null;
            }

            try
            {
                return await _ocr.RecognizeAsync(path, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception type is caught here, so one failing page never stops the remaining
                // pages.
                _logger.LogWarning(ex, "OCR failed for page {Page}, image will be returned without OCR text", pageNumber);
                return null;
            }
        }

        /// <summary>
        /// Barcode reading is best-effort exactly like OCR above: a page that cannot be
        /// examined comes back without Barcodes rather than failing the scan, because
        /// the image itself is still good.
        /// </summary>
        private async Task<List<RALDANOBarcodeResult>> ReadBarcodesIfRequestedAsync(RALDANOScanParameters parameters, string path, int pageNumber)
        {
            // An empty list rather than null, so Barcodes is always a list.
            if (!parameters.BarcodeReadingEnabled)
                return new List<RALDANOBarcodeResult>();

            // Without a licence, the page gets one result whose Text carries the message.
            if (!LicenseHelper.BarcodeActiveLicenceStatus)
                return new List<RALDANOBarcodeResult> { new RALDANOBarcodeResult { Text = "Error No License Detected for Barcode Output" } };

            try
            {
                // Unlike OCR, there is no availability check before the call; a failure is caught
                // below. BarcodeFilterLevel is passed through unchanged.
                var results = await _barcodes.ReadBarcodesAsync(path, parameters.BarcodeFilterLevel).ConfigureAwait(false);
                _logger.LogInformation("Barcode reading found {Count} barcode(s) on page {Page}", results.Count, pageNumber);
                return results;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Barcode reading failed for page {Page}", pageNumber);
                return new List<RALDANOBarcodeResult>();
            }
        }

        /// <summary>
        /// Standard page sizes as width x height in inches.
        /// </summary>
        private static readonly (RALDANOPageSize Size, double Width, double Height)[] StandardPageSizes =
        {
            (RALDANOPageSize.Letter, 8.5, 11.0),
            (RALDANOPageSize.Legal, 8.5, 14.0),
            (RALDANOPageSize.A4, 8.27, 11.69),
            (RALDANOPageSize.A5, 5.83, 8.27),
            (RALDANOPageSize.A6, 4.13, 5.83),
            (RALDANOPageSize.A3, 11.69, 16.54),
            (RALDANOPageSize.B4, 9.84, 13.90),
            (RALDANOPageSize.B5, 7.25, 10.5)
        };

        /// <summary>
        /// The page sizes that fit the given scan area, always including
        /// RALDANOPageSize.Unknown as the "not specified" option.
        /// </summary>
        private static List<RALDANOPageSize> PageSizesFitting(double widthInches, double heightInches)
        {
            // Unknown goes in first, so the list is never empty and Unknown always leads it.
            var sizes = new List<RALDANOPageSize> { RALDANOPageSize.Unknown };

            // Without a reported scan area there is nothing to fit against.
            if (widthInches <= 0 || heightInches <= 0)
                return sizes;

            // Example: a device reporting a width of 8.26 still admits A4 at 8.27, because 8.27 <=
            // 8.26 + 0.02.
            const double tolerance = 0.02; // inches

            foreach (var (size, width, height) in StandardPageSizes)
            {
                // Sizes are compared in portrait orientation only, width against width and height
                // against height. Example: an area of 8.5 x 14 admits Letter, Legal, A4, A5, A6
                // and B5, but not A3 or B4, because 11.69 and 9.84 exceed 8.52.
                if (width <= widthInches + tolerance && height <= heightInches + tolerance)
                    sizes.Add(size);
            }

            // Fitting sizes follow Unknown in the order of StandardPageSizes.
            return sizes;
        }

        private static bool HasVendorFeature(RALDANOIcaCapabilities? capabilities, string internalName)
        {
            // False when the capabilities or their VendorFeatures are null; the comparison is
            // ordinal, so the case must match exactly.
            return capabilities?.VendorFeatures?.Contains(internalName, StringComparer.Ordinal) == true;
        }

        /// <summary>
        /// Builds the comma-joined vendor feature list the shim expects, limited to what
        /// the device actually advertised.
        /// </summary>
        private string? BuildVendorFeatureList(RALDANOScanParameters parameters)
        {
            var features = new List<string>();

            // Auto-crop and auto-deskew are one driver operation: enabling one therefore
            // enables both.
            if (parameters.AutoCrop || parameters.AutoDeskew)
            {
                // Checked against the open session's cached capabilities; if they could not be
                // read, every requested feature is dropped with a warning.
                if (HasVendorFeature(_capabilities, CropAndDeskewFeature))
                {
                    // The log records only a request for one of the two, since both are enabled
                    // either way.
                    if (parameters.AutoCrop != parameters.AutoDeskew)
                    {
                        _logger.LogInformation(
                            "Auto crop and deskew are one driver operation; enabling both (requested crop={Crop}, deskew={Deskew})",
                            parameters.AutoCrop, parameters.AutoDeskew);
                    }

                    features.Add(CropAndDeskewFeature);
                }
                else
                {
                    _logger.LogWarning(
                        "Auto crop/deskew requested but the driver advertises no '{Feature}' feature; scanning without it",
                        CropAndDeskewFeature);
                }
            }

            if (parameters.AutoRotate)
            {
                if (HasVendorFeature(_capabilities, AutoRotateFeature))
                {
                    features.Add(AutoRotateFeature);
                }
                else
                {
                    _logger.LogWarning(
                        "Auto rotate requested but the driver advertises no '{Feature}' feature; scanning without it",
                        AutoRotateFeature);
                }
            }

            // Example: AutoDeskew and AutoRotate requested, both advertised, gives
            // "CropAndDeskew,AutoRotate"; when nothing qualifies, null is passed to the shim.
            return features.Count > 0 ? string.Join(",", features) : null;
        }

        public async Task<List<RALDANOScannedImage>> ScanAsync(RALDANOScanParameters parameters)
        {
            // Because IsSourceOpen asks the shim, a scanner that has been unplugged clears the
            // session and lands here.
            if (!IsSourceOpen)
                throw new InvalidOperationException("No scanner source is open");

            // Each scan writes into its own directory under the temporary folder.
            var spoolRoot = Path.Combine(Path.GetTempPath(), SpoolRootName);
            // The "N" format gives 32 hex digits with no hyphens; CreateDirectory also creates the
            // root if it is missing.
            var spoolDir = Directory.CreateDirectory(Path.Combine(spoolRoot, Guid.NewGuid().ToString("N")));
            try
            {
                // Owner-only: the directory holds scanned documents.
                File.SetUnixFileMode(spoolDir.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not restrict permissions on {Dir}", spoolDir.FullName);
            }

            // Example: Grayscale maps to pixel type 1 at 8 bits per pixel.
            var (pixelType, bitDepth) = MapColorMode(parameters.ColorMode);
            // Any mode other than Simplex is treated as duplex.
            var duplex = parameters.DuplexMode != RALDANODuplexMode.Simplex ? 1 : 0;
            // Example: 120 seconds becomes 120000 ms, and 0 falls back to 300000.
            var timeout = parameters.RequestTimeoutSeconds > 0
                ? parameters.RequestTimeoutSeconds * 1000
                : DefaultScanTimeoutMs;
            // Must run after the session check above, because it reads the cached capabilities of
            // the open session.
            var vendorFeatures = BuildVendorFeatureList(parameters);

            var (format, formatName, mimeType) = MapImageFormat(parameters.ImageFormat);

            // ScanNative blocks until the scan ends or times out, so both it and the result read
            // run on a thread-pool thread.
            var resultJson = await Task.Run(() =>
            {
                var status = ScanNative(
                    parameters.Resolution, pixelType, bitDepth, duplex,
                    spoolDir.FullName, timeout, vendorFeatures, formatName);

                // A non-zero result is only logged; the pages and the error come from the result
                // JSON.
                if (status != 0)
                {
                    _logger.LogWarning("Scan returned shim result {Result}", status);
                }

                // Size probe, then the real call.
                ScanResultJson(null, 0, out var needed);
                // A result of at most one byte is replaced by an empty JSON object.
                if (needed <= 1)
                    return "{}";

                var buffer = new byte[needed];
                ScanResultJson(buffer, buffer.Length, out _);
                return DecodeUtf8(buffer);
            });

            // JSON null becomes an outcome with no pages and an error, which then throws "Scan
            // failed: No response from the scanner".
            var outcome = JsonSerializer.Deserialize<RALDANOScanOutcome>(resultJson, Json)
                          ?? new RALDANOScanOutcome(new List<string>(), "No response from the scanner");

            if (outcome.Pages.Count == 0)
            {
                // The empty spool directory is removed whether the result is an exception or an
                // empty list.
                TryDeleteDirectory(spoolDir.FullName);

                if (!string.IsNullOrEmpty(outcome.Error))
                {
                    // Close a timed-out session so the next scan starts from an idle device.
                    if (outcome.Error.Contains("Timed out", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("Scan timed out; closing the scanner session so the next scan starts clean");
                        await CloseSourceAsync().ConfigureAwait(false);
                    }

                    throw new InvalidOperationException("Scan failed: " + outcome.Error);
                }

                _logger.LogWarning("Scan completed without producing a page");
                return new List<RALDANOScannedImage>();
            }

            // Pages that arrived before an error are still returned.
            if (!string.IsNullOrEmpty(outcome.Error))
            {
                _logger.LogWarning("Scan reported '{Error}' after {Count} page(s)", outcome.Error, outcome.Pages.Count);
            }

            var images = new List<RALDANOScannedImage>(outcome.Pages.Count);
            // Example with duplex and four pages: i = 0..3 gives sheets 1, 1, 2, 2 and sides 1, 2,
            // 1, 2; in simplex every page is side 1 of its own sheet.
            for (var i = 0; i < outcome.Pages.Count; i++)
            {
                var path = outcome.Pages[i];
                // Becomes (0, 0) when the dimensions cannot be read.
                var (pixelWidth, pixelHeight) = ReadPixelSize(path);

                // OCR and barcodes are awaited one after the other for each page, so pages are
                // processed strictly in order; the files stay in the spool directory and are not
                // deleted here on success.
                images.Add(new RALDANOScannedImage
                {
                    PageNumber = i + 1,
                    // Duplex arrives as front/back pairs.
                    SheetNumber = duplex != 0 ? i / 2 + 1 : i + 1,
                    Side = duplex != 0 ? (i % 2) + 1 : 1,
                    Format = format,
                    MimeType = mimeType,
                    Resolution = parameters.Resolution,
                    ColorMode = parameters.ColorMode,
                    BitDepth = bitDepth,
                    Width = pixelWidth,
                    Height = pixelHeight,
                    FileSizeBytes = new FileInfo(path).Length,
                    OcrText = await RecognizeIfRequestedAsync(parameters, path, i + 1).ConfigureAwait(false),
                    Barcodes = await ReadBarcodesIfRequestedAsync(parameters, path, i + 1).ConfigureAwait(false),
                    SpooledFilePath = path,
                });

                // TotalPages is the page count from the shim, so the last event has CurrentPage
                // equal to TotalPages.
                ScanProgress?.Invoke(this, new RALDANOScanProgressEventArgs
                {
                    CurrentPage = i + 1,
                    TotalPages = outcome.Pages.Count
                });
            }

            _logger.LogInformation("Scan produced {Count} page(s) in {Dir}", images.Count, spoolDir.FullName);
            return images;
        }

        // ------------------------------------------------------------------ helpers

        private const string SpoolRootName = "RALDANOSpool";

        /// <summary>
        /// Decodes a NUL-terminated UTF-8 buffer from the shim.
        /// </summary>
        private static string DecodeUtf8(byte[] buffer)
        {
            // Text after the first zero byte is ignored; with no zero byte, the whole buffer is
            // decoded.
            var end = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, end >= 0 ? end : buffer.Length);
        }

        /// <summary>
        /// Swallows every exception, so a failed cleanup never hides the scan result or the scan
        /// error that follows it.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
            }
        }

        private (int Width, int Height) ReadPixelSize(string path)
        {
            try
            {
                // A non-zero result and an exception are both logged and fall through to (0, 0).
                if (ImageDimensions(path, out var width, out var height) == 0)
                {
                    return (width, height);
                }

                _logger.LogWarning("Could not read dimensions from {Path}", path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read dimensions from {Path}", path);
            }

            return (0, 0);
        }

        private (RALDANOImageFormat Format, string FormatName, string MimeType) MapImageFormat(RALDANOImageFormat requested)
        {
            // Png and any value not listed here map to PNG, so the returned Format always names
            // the file format that was requested from the shim.
            return requested switch
            {
                RALDANOImageFormat.Jpeg => (RALDANOImageFormat.Jpeg, "jpeg", "image/jpeg"),
                RALDANOImageFormat.Tiff => (RALDANOImageFormat.Tiff, "tiff", "image/tiff"),
                RALDANOImageFormat.Bmp => (RALDANOImageFormat.Bmp, "bmp", "image/bmp"),
                _ => (RALDANOImageFormat.Png, "png", "image/png")
            };
        }

        private static (int PixelType, int BitDepth) MapColorMode(RALDANOColorMode colorMode)
        {
            // BlackAndWhite gives (0, 1), Grayscale gives (1, 8), and Color or any other value
            // gives (2, 8).
            return colorMode switch
            {
                RALDANOColorMode.BlackAndWhite => (0, 1),
                RALDANOColorMode.Grayscale => (1, 8),
                _ => (2, 8)
            };
        }

        /// <summary>
        /// Paper presence as reported by the shim's paper sensor query. Returns false
        /// when no source is open and when the shim reports an error.
        /// </summary>
        public Task<bool> IsPaperLoadedAsync()
        {
            // The IsSourceOpen check asks the shim and can clear a session that has gone away.
            if (!IsSourceOpen)
                return Task.FromResult(false);

            // Runs synchronously on the caller's thread.
            var status = PaperLoadedNative(out var loaded);
            if (status != 0)
            {
                _logger.LogDebug("Paper sensor unavailable (shim result {Result})", status);
                return Task.FromResult(false);
            }

            return Task.FromResult(loaded != 0);
        }

        public async Task CloseSourceAsync()
        {
            // The shim is asked to close only when local state holds a session; its result is not
            // checked.
            if (_openSource != null)
            {
                await Task.Run(() => SessionClose(SessionTimeoutMs));
            }

            // Local state is cleared unconditionally, even if the close failed or there was
            // nothing to close.
            _openSource = null;
            _capabilities = null;
        }

        public async Task<RALDANOScannerStatus> GetStatusAsync()
        {
            // IsInitialized is read three times, each a separate shim call; IsSourceOpen is
            // evaluated before CurrentSourceName, so a session it clears shows a null name;
            // CurrentStatus is always Idle.
            return new RALDANOScannerStatus
            {
                IsInitialized = IsInitialized,
                IsOnline = IsInitialized,
                IsSourceOpen = IsSourceOpen,
                CurrentSourceName = _openSource,
                IsReady = IsInitialized,
                IsPaperLoaded = await IsPaperLoadedAsync().ConfigureAwait(false),
                CurrentStatus = RALDANOScanStatus.Idle
            };
        }

        private RALDANOIcaCapabilities? ReadCapabilities()
        {
            // The size probe's return code is ignored; at most one byte of needed means no
            // capabilities.
            CapabilitiesJson(null, 0, out var needed);
            if (needed <= 1)
                return null;

            var buffer = new byte[needed];
            if (CapabilitiesJson(buffer, buffer.Length, out _) != 0)
                return null;

            try
            {
                // JSON null also yields null capabilities.
                return JsonSerializer.Deserialize<RALDANOIcaCapabilities>(DecodeUtf8(buffer), Json);
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Capabilities JSON was malformed");
                return null;
            }
        }

        /// <summary>
        /// Online means the same here as initialized: the shim reports its Image Capture browser as
        /// running.
        /// </summary>
        public Task<bool> IsScannerOnlineAsync() => Task.FromResult(IsInitialized);

        public Task CancelScanAsync()
        {
            // The return code is ignored, and the task completes immediately.
            CancelNative();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
