/*
 * Stands in for a scanner: it answers every query from fixed data and produces small generated PNG
 * files as scan output. The only mutable state is the open source name, which OpenSourceAsync and
 * CloseSourceAsync set and clear, and which IsSourceOpen, CurrentSourceName and GetStatusAsync
 * read back. ScanAsync creates a fresh spool directory, then for each page builds the image with
 * CreateSyntheticPng, writes it to disk, describes it and raises ScanProgress. CreateSyntheticPng
 * assembles the PNG by hand from raw pixel rows, a zlib-wrapped deflate stream and chunk CRCs from
 * Crc32.
 */
using RALDANO.ScannerBridge.Contracts.DTOs;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Contracts.Scanning;
using Microsoft.Extensions.Logging;
using System.IO.Compression;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

public sealed class RALDANOStubScannerService : IASWCNScannerService, IDisposable
{
    private readonly ILogger<RALDANOStubScannerService> _logger;
    private const string StubSourceName = "RALDANO Stub Scanner";
    /// <summary>
    /// Null means no source is open; OpenSourceAsync stores any name it is given without checking
    /// it against GetSourcesAsync.
    /// </summary>
    private string? _openSource;

    public RALDANOStubScannerService(ILogger<RALDANOStubScannerService> logger) => _logger = logger;

    public bool IsInitialized => true;
    public bool IsSourceOpen => _openSource != null;
    public string? CurrentSourceName => _openSource;
    public string? LastError => null;

    public event EventHandler<RALDANOScanProgressEventArgs>? ScanProgress;

    public Task<List<RALDANOScannerInfo>> GetSourcesAsync() => Task.FromResult(new List<RALDANOScannerInfo>
    {
        new() { Name = StubSourceName, Manufacturer = "Ambir Technology", Model = "Stub", DriverVersion = "0.0.0",
                IsOnline = true, HasFeeder = true, HasFlatbed = true, SupportsDuplex = true },
    });

    public Task RefreshScannersAsync() => Task.CompletedTask;

    public Task<RALDANOScannerCapabilities> GetCapabilitiesAsync(string sourceName) => Task.FromResult(new RALDANOScannerCapabilities
    {
        SourceName = sourceName,
        SupportedResolutions = [150, 200, 300, 600],
        MinResolution = 150,
        MaxResolution = 600,
        SupportedColorModes = [RALDANOColorMode.BlackAndWhite, RALDANOColorMode.Grayscale, RALDANOColorMode.FullColor],
        SupportedDuplexModes = [RALDANODuplexMode.Simplex, RALDANODuplexMode.Duplex],
        SupportedPageSizes = [RALDANOPageSize.Letter, RALDANOPageSize.IdCard],
        SupportedImageFormats = [RALDANOImageFormat.Png, RALDANOImageFormat.Jpeg],
        SupportsFeeder = true,
        SupportsFlatbed = true,
        MaxWidthInches = 8.5,
        MaxHeightInches = 14.0,
    });

    public Task<bool> OpenSourceAsync(string sourceName)
    {
        _openSource = sourceName;
        _logger.LogInformation("Stub scanner opened: {Source}", sourceName);
        return Task.FromResult(true);
    }

    public Task CloseSourceAsync()
    {
        _openSource = null;
        return Task.CompletedTask;
    }

    public async Task<List<RALDANOScannedImage>> ScanAsync(RALDANOScanParameters parameters)
    {
        // A positive MaxPages is capped at three, so 5 gives 3 pages and 1 gives 1 page; zero or a
        // negative value gives 2 pages.
        var pages = parameters.MaxPages > 0 ? Math.Min(parameters.MaxPages, 3) : 2;
        // Each scan gets its own GUID-named folder under the temp directory, so repeated scans
        // never overwrite each other's page1.png.
        var spoolDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RALDANOStubSpool", Guid.NewGuid().ToString("N")));
        var images = new List<RALDANOScannedImage>(pages);

        for (var page = 1; page <= pages; page++)
        {
            var path = Path.Combine(spoolDir.FullName, $"page{page}.png");
            await File.WriteAllBytesAsync(path, CreateSyntheticPng(page));
            // Width, Height and BitDepth match the 8×8 PNG below, which uses three bytes per
            // pixel; Resolution and ColorMode are copied from the parameters and do not affect the
            // pixels.
            images.Add(new RALDANOScannedImage
            {
                PageNumber = page,
                SheetNumber = page,
                Side = 1,
                Format = RALDANOImageFormat.Png,
                MimeType = "image/png",
                Width = 8,
                Height = 8,
                Resolution = parameters.Resolution,
                ColorMode = parameters.ColorMode,
                BitDepth = 24,
                FileSizeBytes = new FileInfo(path).Length,
                SpooledFilePath = path,
            });
            // The event is raised synchronously after each page is on disk, so a three-page scan
            // reports 1/3, 2/3 and 3/3.
            ScanProgress?.Invoke(this, new RALDANOScanProgressEventArgs { CurrentPage = page, TotalPages = pages });
        }

        _logger.LogInformation("Stub scan produced {Count} page(s) in {Dir}", pages, spoolDir.FullName);
        return images;
    }

    public Task<RALDANOScannerStatus> GetStatusAsync() => Task.FromResult(new RALDANOScannerStatus
    {
        IsInitialized = true, IsOnline = true, IsSourceOpen = IsSourceOpen, IsScanning = false,
        IsReady = true, CurrentSourceName = _openSource, IsPaperLoaded = true,
        DesktopAppConnected = true, CurrentStatus = RALDANOScanStatus.Ready,
    });

    public Task<bool> IsPaperLoadedAsync() => Task.FromResult(true);
    public Task<bool> IsScannerOnlineAsync() => Task.FromResult(true);
    public Task CancelScanAsync() => Task.CompletedTask;

    private static byte[] CreateSyntheticPng(int page)
    {
        const int size = 8;
        // Each page gets a distinct red value: pages 1, 2 and 3 give 100, 140 and 180, with green
        // set to 255 minus that value (155, 115, 75) and blue fixed at 128.
        var shade = (byte)(60 + (page * 40) % 180);
        // Each of the 8 rows is one filter byte (0, meaning unfiltered) followed by 8 RGB pixels,
        // which makes 25 bytes per row and 200 bytes in all.
        var raw = new byte[(size * 3 + 1) * size];
        for (var y = 0; y < size; y++)
        {
            var offset = y * (size * 3 + 1);
            raw[offset] = 0x00;
            for (var x = 0; x < size; x++)
            {
                raw[offset + 1 + x * 3] = shade;
                raw[offset + 2 + x * 3] = (byte)(255 - shade);
                raw[offset + 3 + x * 3] = 128;
            }
        }

        using var ms = new MemoryStream();
        // The PNG signature comes first, followed by the header, the single compressed pixel chunk
        // and the empty end chunk, in the order PNG requires.
        ms.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(ms, "IHDR", BuildIhdr());
        WriteChunk(ms, "IDAT", Deflate(raw));
        WriteChunk(ms, "IEND", []);
        return ms.ToArray();

        byte[] BuildIhdr()
        {
            var ihdr = new byte[13];
            BigEndian(ihdr.AsSpan(0), size);
            BigEndian(ihdr.AsSpan(4), size);
            // Bit depth 8 and colour type 2 declare 8-bit RGB; bytes 10 to 12 stay zero, which
            // selects the default compression, filter and interlace methods.
            ihdr[8] = 8;
            ihdr[9] = 2;
            return ihdr;
        }

        byte[] Deflate(byte[] data)
        {
            using var mso = new MemoryStream();
            // PNG pixel data must be a zlib stream, but DeflateStream writes raw deflate, so the
            // zlib header is written here and an Adler-32 checksum of the uncompressed data is
            // appended afterwards.
            mso.WriteByte(0x78);
            mso.WriteByte(0x01);
            // The deflate stream must be disposed before the trailer is written so that its final
            // block is flushed; leaveOpen keeps mso usable after that.
            using (var dfl = new DeflateStream(mso, CompressionLevel.Fastest, leaveOpen: true))
                dfl.Write(data, 0, data.Length);

            // Adler-32 starts a at 1 and b at 0 and keeps both modulo 65521; the result puts b in
            // the high 16 bits and is written big-endian.
            uint a = 1, b = 0;
            foreach (var value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            var adler = (b << 16) | a;
            mso.WriteByte((byte)(adler >> 24)); mso.WriteByte((byte)(adler >> 16));
            mso.WriteByte((byte)(adler >> 8)); mso.WriteByte((byte)adler);
            return mso.ToArray();
        }

        void WriteChunk(Stream stream, string type, byte[] data)
        {
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            Span<byte> length = stackalloc byte[4];
            // The length field counts only the data, not the type or the CRC, and like every PNG
            // integer it is big-endian.
            length[0] = (byte)(data.Length >> 24); length[1] = (byte)(data.Length >> 16);
            length[2] = (byte)(data.Length >> 8); length[3] = (byte)data.Length;
            stream.Write(length);
            stream.Write(typeBytes);
            stream.Write(data);
            var crc = Crc32(typeBytes, data);
            stream.WriteByte((byte)(crc >> 24)); stream.WriteByte((byte)(crc >> 16));
            stream.WriteByte((byte)(crc >> 8)); stream.WriteByte((byte)crc);
        }
    }

    private static uint Crc32(byte[] typeBytes, byte[] data)
    {
        // Standard reflected CRC-32: start from all ones, fold in each byte bit by bit, and invert
        // at the end; the type bytes and the data are processed as one continuous sequence.
        uint crc = 0xFFFFFFFF;
        foreach (var buffer in new[] { typeBytes, data })
            foreach (var value in buffer)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        return crc ^ 0xFFFFFFFF;
    }

    private static void BigEndian(Span<byte> dst, int value)
    {
        dst[0] = (byte)(value >> 24); dst[1] = (byte)(value >> 16);
        dst[2] = (byte)(value >> 8); dst[3] = (byte)value;
    }

    public void Dispose() { }
}
