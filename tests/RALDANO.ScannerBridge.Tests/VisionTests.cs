/*
 * Checks that a scan posted to the daemon with OCR and barcode reading enabled returns licence
 * error texts in place of results. It then feeds the returned image straight to the in-process OCR
 * and barcode services to show the page itself carries the text and an AAMVA PDF417 code. A theory
 * runs the barcode service on data images at several filter levels. The module initializer runs
 * when the assembly loads, before either service calls its native library, and points that library
 * at the shim built under the repository root.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RALDANO.ScannerBridge.Contracts.Enums;
using RALDANO.ScannerBridge.Daemon.Scanning;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>OCR and barcode reading: unlicensed through the daemon, and the services behind the licence.</summary>
[Collection("daemon")]
public class VisionTests(DaemonFixture daemon)
{
    /// <summary>This test process finds the shim stand-in where the start command's LD_LIBRARY_PATH points.</summary>
    [ModuleInitializer]
    internal static void FindShim()
        => NativeLibrary.SetDllImportResolver(typeof(RALDANOVisionOcrService).Assembly, (name, _, _) => name == "libRALDANOScannerBridgeShim"
            ? NativeLibrary.Load(Path.Combine(DaemonFixture.RepoRoot, "stubs/shim/build/libRALDANOScannerBridgeShim.so"))
            : IntPtr.Zero);

    /// <summary>
    /// Both services are created once and shared by every test here; their loggers discard output.
    /// </summary>
    private static readonly RALDANOVisionOcrService Ocr = new(NullLogger<RALDANOVisionOcrService>.Instance);
    private static readonly RALDANOVisionBarcodeService Barcodes = new(NullLogger<RALDANOVisionBarcodeService>.Instance);

    /// <summary>
    /// Test images are read from the Data folder beside the test assembly.
    /// </summary>
    private static string Data(string image) => Path.Combine(AppContext.BaseDirectory, "Data", image);

    [Fact]
    public async Task ScannedPageCarriesNoLicenceTextsAndItsTextAndBarcodeReadBehindTheLicence()
    {
        // Gives the ambir-ds490 device page.png as its paper before the scan.
        daemon.LoadPaper("ambir-ds490", "page.png");

        var scan = await daemon.PostJsonAsync("api/twain/scan",
            $"{{\"scannerName\":\"{DaemonFixture.AmbirModelName}\",\"parameters\":{{\"colorMode\":\"Grayscale\",\"ocrEnabled\":true,\"barcodeReadingEnabled\":true}}}}");

        var page = scan.GetProperty("images")[0];
        Assert.Equal("Error No License Detected for OCR Output", page.GetProperty("ocrText").GetString());
        Assert.Equal("Error No License Detected for Barcode Output", page.GetProperty("barcodes")[0].GetProperty("text").GetString());

        var scanned = Path.Combine(daemon.Home, "scanned.png");
        // The page comes back as base64, so it is decoded to a file under the fixture home because
        // both services take a path.
        await File.WriteAllBytesAsync(scanned, Convert.FromBase64String(page.GetProperty("base64Data").GetString()!));

        Assert.Contains("RALDANO SCANNER BRIDGE", await Ocr.RecognizeAsync(scanned));
        var barcode = Assert.Single(await Barcodes.ReadBarcodesAsync(scanned, RALDANOBarcodeFilterLevel.High));
        Assert.Equal("PDF_417", barcode.BarcodeType);
        Assert.Equal(IDCardReaderTests.AamvaText, barcode.Text);
        Assert.True(barcode.IsAamva);
        var parsed = JsonDocument.Parse(barcode.ParsedData!).RootElement;
        Assert.Equal("D1234562", parsed.GetProperty("LicenseNumber").GetString());
        Assert.Equal("SACRAMENTO", parsed.GetProperty("City").GetString());
        // Closes the source that the scan opened.
        await daemon.PostJsonAsync("api/twain", "{\"method\":\"closeSource\"}");
    }

    /// <summary>
    /// Each image is paired with a level that keeps its code and the next level up that drops it:
    /// short.png passes Low but not Medium, and small.png passes Medium but not High.
    /// </summary>
    [Theory]
    [InlineData("short.png", RALDANOBarcodeFilterLevel.Low, "AB")]
    [InlineData("short.png", RALDANOBarcodeFilterLevel.Medium, null)]
    [InlineData("small.png", RALDANOBarcodeFilterLevel.Medium, "SMALLCODE")]
    [InlineData("small.png", RALDANOBarcodeFilterLevel.High, null)]
    public async Task FilterLevelDropsShortTextsAndSmallSymbols(string image, RALDANOBarcodeFilterLevel level, string? kept)
    {
        var found = await Barcodes.ReadBarcodesAsync(Data(image), level);

        // SingleOrDefault also fails the test if more than one code is found, and a null kept
        // means the level removed every code.
        Assert.Equal(kept, found.SingleOrDefault()?.Text);
        if (kept != null)
            Assert.Equal("QR_CODE", found[0].BarcodeType);
    }
}
