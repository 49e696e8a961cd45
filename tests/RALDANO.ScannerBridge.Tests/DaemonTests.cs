/*
 * Exercises the running daemon over real HTTP through the shared DaemonFixture: status and admin
 * page, licence and settings endpoints with their origin checks, the TWAIN Direct command
 * endpoint, convenience scan and capability endpoints, and auto-scan over server-sent events.
 * Paper is placed by copying PNGs into a stub scanner's feeder folder, and scans consume them.
 * Because all tests share one daemon, tests that open a source, enable auto-scan or raise the log
 * level undo it before returning; one test starts a second daemon to check settings read at
 * startup.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>The daemon's jobs, called over HTTP as a page or a script would call them.</summary>
[Collection("daemon")]
public class DaemonTests(DaemonFixture daemon)
{
    private const string Ambir = DaemonFixture.AmbirModelName;

    /// <summary>
    /// Wraps a method in the command envelope with a fixed commandId; parameters are spliced in as
    /// raw JSON, e.g. Twain("getSession") posts
    /// {"commandId":"c1","method":"getSession","params":{}}.
    /// </summary>
    private Task<JsonElement> Twain(string method, string? parameters = null)
        => daemon.PostJsonAsync("api/twain", $"{{\"commandId\":\"c1\",\"method\":\"{method}\",\"params\":{parameters ?? "{}"}}}");

    /// <summary>
    /// GetProperty throws if the answer lacks results or success, which fails the test.
    /// </summary>
    private static bool Success(JsonElement twain) => twain.GetProperty("results").GetProperty("success").GetBoolean();

    /// <summary>
    /// PNG sheets still waiting in the feeder; an empty result shows a scan consumed every sheet.
    /// </summary>
    private string[] Feeder(string scanner) => Directory.GetFiles(Path.Combine(daemon.ScannerDir, scanner, "feeder"), "*.png");

    [Fact]
    public async Task StartsOnLocalhostOverHttpWithTheScannerBrowserRunning()
    {
        var status = await daemon.GetJsonAsync("api/twain/status/SOME-KEY");

        Assert.True(status.GetProperty("serviceRunning").GetBoolean());
        Assert.True(status.GetProperty("status").GetProperty("isInitialized").GetBoolean());
        Assert.Contains("Licence state loaded", daemon.Output);
    }

    [Fact]
    public async Task ServesTheAdminPage()
    {
        var response = await daemon.Client.GetAsync("admin");

        Assert.Equal("text/html", response.Content.Headers.ContentType!.MediaType);
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("/api/license/activate", page);
        Assert.Contains("/api/settings", page);
    }

    [Fact]
    public async Task LicensingServerRefusesActivation()
    {
        // A well-formed key gets a JSON answer with success false and an unactivated state, and
        // the OCR licence stays off.
        var activate = await daemon.PostJsonAsync("api/license/activate", "{\"key\":\"ABCD-1234-EFGH-5678-IJKL\"}");
        Assert.False(activate.GetProperty("success").GetBoolean());
        Assert.False(activate.GetProperty("state").GetProperty("activated").GetBoolean());

        var deactivate = await daemon.PostJsonAsync("api/license/deactivate", "");
        Assert.False(deactivate.GetProperty("success").GetBoolean());

        var status = await daemon.GetJsonAsync("api/license/status");
        Assert.False(status.GetProperty("activeLicences").GetProperty("ocr").GetBoolean());

        // A key not in the grouped form is rejected with 400 rather than a JSON refusal.
        var malformed = await daemon.Client.PostAsync("api/license/activate", new StringContent("{\"key\":\"not a key\"}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
    }

    [Theory]
    [InlineData("api/license/status")]
    [InlineData("api/settings")]
    public async Task LicenceAndSettingsRefuseOtherOrigins(string path)
    {
        // A foreign Origin is refused with 403 while the daemon's own origin passes; requests with
        // no Origin, as in the other tests, are answered too.
        var foreign = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "Origin", "http://evil.example" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await daemon.Client.SendAsync(foreign)).StatusCode);

        var own = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { { "Origin", $"http://localhost:{daemon.Port}" } } };
        Assert.Equal(HttpStatusCode.OK, (await daemon.Client.SendAsync(own)).StatusCode);
    }

    [Fact]
    public async Task SettingsRoundTripAndLogLevelAppliesAtOnce()
    {
        // Checked before saving, since the defaults endpoint reflects saved settings, as the A4
        // check below shows.
        var defaults = await daemon.GetJsonAsync("api/settings/defaults");
        Assert.Equal("Color", defaults.GetProperty("defaultColorMode").GetString());

        var saved = await daemon.PostJsonAsync("api/settings",
            "{\"logLevel\":\"Debug\",\"enableLogging\":true,\"logDirectory\":\"logs\",\"logRetainDays\":3," +
            "\"defaultResolution\":600,\"defaultColorMode\":\"Grayscale\",\"defaultPageSize\":\"A4\",\"defaultImageFormat\":\"Jpeg\"}");
        Assert.True(saved.GetProperty("ok").GetBoolean());
        // The path is under HOME/.local/share because the fixture clears XDG_DATA_HOME.
        Assert.Equal(Path.Combine(daemon.Home, ".local/share/ScanWebConnect/settings.json"), saved.GetProperty("path").GetString());

        var read = (await daemon.GetJsonAsync("api/settings")).GetProperty("settings");
        Assert.Equal(600, read.GetProperty("defaultResolution").GetInt32());
        Assert.Equal("Grayscale", read.GetProperty("defaultColorMode").GetString());
        Assert.Equal("A4", (await daemon.GetJsonAsync("api/settings/defaults")).GetProperty("defaultPageSize").GetString());

        // Listing scanners with Debug in force writes the debug line about the hidden scanner at
        // once, with no restart.
        await daemon.GetJsonAsync("api/twain/scanners");
        Assert.Contains("DBG] Hiding unlicensed third-party scanner", daemon.Output);

        // Sets Information back so later tests on the shared daemon don't run with Debug logging.
        await daemon.PostJsonAsync("api/settings", "{\"logLevel\":\"Information\"}");
    }

    [Fact]
    public async Task FileLoggingFromTheSettingsAppliesAtTheNextStart()
    {
        // A second daemon with its own HOME and port; the settings file is written before
        // InitializeAsync because file logging is taken up only at start.
        var restarted = new DaemonFixture();
        var logs = Path.Combine(restarted.Home, "logs");
        var settings = Directory.CreateDirectory(Path.Combine(restarted.Home, ".local/share/ScanWebConnect")).FullName;
        // PascalCase keys and an absolute LogDirectory inside the new HOME, read by the daemon as
        // it starts.
        File.WriteAllText(Path.Combine(settings, "settings.json"), $"{{\"EnableLogging\":true,\"LogDirectory\":\"{logs}\",\"LogRetainDays\":2}}");

        await restarted.InitializeAsync();
        try
        {
            var log = Assert.Single(Directory.GetFiles(logs, "daemon-*.log"));
            Assert.Contains("RALDANO Scanner Bridge daemon starting", File.ReadAllText(log));
        }
        finally
        {
            // Disposed in finally so the second daemon is killed and its HOME removed even when an
            // assertion fails.
            await restarted.DisposeAsync();
        }
    }

    [Fact]
    public async Task TwainDirectSessionLivesAcrossRequests()
    {
        // getSession and startCapturing below carry no session id, so the daemon itself keeps the
        // created session between requests.
        var session = await Twain("createSession", $"{{\"scanner\":\"{Ambir}\"}}");
        Assert.True(Success(session));
        var sessionId = session.GetProperty("results").GetProperty("session").GetProperty("sessionId").GetString();

        daemon.LoadPaper("ambir-ds490", "short.png");
        var capture = await Twain("startCapturing");
        Assert.True(Success(capture));
        // "iVBOR" is how base64 of the PNG signature begins, so the block holds PNG bytes.
        var block = capture.GetProperty("results").GetProperty("imageBlocks")[0];
        Assert.Equal("image/png", block.GetProperty("mimeType").GetString());
        Assert.StartsWith("iVBOR", block.GetProperty("imageData").GetString());

        var again = await Twain("getSession");
        Assert.Equal(sessionId, again.GetProperty("results").GetProperty("session").GetProperty("sessionId").GetString());

        // After closing, the state reads noSession and capture is refused with the code NO_SESSION
        // rather than an HTTP error.
        var closed = await Twain("closeSession");
        Assert.Equal("noSession", closed.GetProperty("results").GetProperty("session").GetProperty("state").GetString());
        Assert.Equal("NO_SESSION", (await Twain("startCapturing")).GetProperty("results").GetProperty("code").GetString());
    }

    [Fact]
    public async Task TwainDirectAnswersEveryMethod()
    {
        // openSource and getCapabilities take the scanner as sourceName, while createSession takes
        // it as scanner.
        var source = $"{{\"sourceName\":\"{Ambir}\"}}";
        var info = await Twain("infoex");
        Assert.Equal(Ambir, info.GetProperty("results").GetProperty("scanners")[0].GetProperty("name").GetString());
        Assert.Equal(Ambir, (await Twain("getSources")).GetProperty("data").GetProperty("availableSources")[0].GetProperty("name").GetString());
        var capabilities = await Twain("getCapabilities", source);
        // Index 3 being 600 pins both the order and the contents of the stub's resolution list.
        Assert.Equal(600, capabilities.GetProperty("data").GetProperty("capabilities").GetProperty("resolutions")[3].GetInt32());
        Assert.True(Success(await Twain("openSource", source)));
        Assert.True((await Twain("getStatus")).GetProperty("data").GetProperty("scannerStatus").GetProperty("sourceOpen").GetBoolean());

        // With the source open, each of these methods succeeds with empty params; the method name
        // is the assert message.
        foreach (var method in new[] { "waitForEvents", "sendTask", "readImageBlock", "readImageBlockMeta", "releaseImageBlocks", "stopCapturing", "closeSource" })
            Assert.True(Success(await Twain(method)), method);

        // An unknown method still gets a JSON answer with code UNKNOWN_METHOD; a body with no
        // method at all is a 400.
        Assert.Equal("UNKNOWN_METHOD", (await Twain("fly")).GetProperty("results").GetProperty("code").GetString());
        var noMethod = await daemon.Client.PostAsync("api/twain", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, noMethod.StatusCode);
    }

    [Fact]
    public async Task TwainDirectScanStreamsThePagesOfTheOpenSource()
    {
        // The scan below names no scanner; it uses the source opened here.
        Assert.True(Success(await Twain("openSource", $"{{\"sourceName\":\"{Ambir}\"}}")));
        daemon.LoadPaper("ambir-ds490", "short.png", sheets: 2);

        // Two sheets give two images, both taken from the feeder; outputFormat jpeg makes them
        // image/jpeg.
        var scan = await Twain("scan", "{\"colorMode\":\"BlackAndWhite\",\"outputFormat\":\"jpeg\"}");

        Assert.True(Success(scan));
        var images = scan.GetProperty("data").GetProperty("images");
        Assert.Equal(2, images.GetArrayLength());
        Assert.Equal("image/jpeg", images[1].GetProperty("mimeType").GetString());
        Assert.Empty(Feeder("ambir-ds490"));

        // A second scan with the feeder empty fails with SCAN_FAILED and a detected status
        // mentioning no paper.
        var failed = await Twain("scan");
        Assert.Equal("SCAN_FAILED", failed.GetProperty("results").GetProperty("code").GetString());
        Assert.Contains("No paper", failed.GetProperty("results").GetProperty("session").GetProperty("status").GetProperty("detected").GetString());
        await Twain("closeSource");
    }

    [Fact]
    public async Task ConvenienceEndpointsAnswer()
    {
        Assert.Equal(Ambir, (await daemon.GetJsonAsync("api/twain/infoex")).GetProperty("results").GetProperty("scanners")[0].GetProperty("name").GetString());
        Assert.False(string.IsNullOrEmpty((await daemon.GetJsonAsync("api/twain/version")).GetProperty("desktopVersion").GetString()));

        var models = await daemon.GetJsonAsync("api/twain/supported-models");
        // productId and driver come from the plist the fixture wrote: its idProduct text and the
        // .app folder it sits under.
        Assert.Equal("0x0490", models.GetProperty("models")[0].GetProperty("productId").GetString());
        Assert.Equal("AmbirScan.app", models.GetProperty("models")[0].GetProperty("driver").GetString());

        // The model name has spaces, so it is escaped into one path segment.
        var capabilities = await daemon.GetJsonAsync($"api/twain/scanners/{Uri.EscapeDataString(Ambir)}/capabilities");
        Assert.Contains("Duplex", capabilities.GetProperty("capabilities").GetProperty("supportedDuplexModes").EnumerateArray().Select(m => m.GetString()));
        var pageSizes = capabilities.GetProperty("capabilities").GetProperty("supportedPageSizes").EnumerateArray().Select(s => s.GetString()).ToList();
        Assert.Contains("Legal", pageSizes);
        Assert.DoesNotContain("B4", pageSizes);

        // A second Ambir scanner, a flatbed, asked for while the DS490 is open.
        var flatbed = Directory.CreateDirectory(Path.Combine(daemon.ScannerDir, "ambir-flatbed", "feeder")).Parent!.FullName;
        try
        {
            File.WriteAllText(Path.Combine(flatbed, "device.json"), "{\"id\":\"ambir-flatbed\",\"name\":\"Ambir Flatbed\",\"usbVendorId\":8428,"
                + "\"usbProductId\":1,\"isFeeder\":false,\"widthInches\":11.7,\"heightInches\":17,\"resolutions\":[300],\"supportsDuplex\":false}");
            var flatbedCapabilities = (await daemon.GetJsonAsync("api/twain/scanners/Ambir%20Flatbed/capabilities")).GetProperty("capabilities");
            Assert.True(flatbedCapabilities.GetProperty("supportsFlatbed").GetBoolean());
            Assert.Equal(300, flatbedCapabilities.GetProperty("maxResolution").GetInt32());
        }
        finally
        {
            // Removed in finally so later scanner listings on the shared daemon see the folders as
            // before.
            Directory.Delete(flatbed, recursive: true);
        }

        var unknown = await daemon.Client.GetAsync("api/twain/scanners/Nobody/capabilities");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        await Twain("closeSource");
    }

    [Fact]
    public async Task UnlicensedThirdPartyScannerIsHiddenAndAmbirNamedByItsDriver()
    {
        var scanners = await daemon.GetJsonAsync("api/twain/scanners");

        // The stubs hold a third-party scanner hidden without a licence, leaving only the one
        // named by the plist's model string.
        Assert.Equal(1, scanners.GetProperty("count").GetInt32());
        Assert.Equal(Ambir, scanners.GetProperty("scanners")[0].GetProperty("name").GetString());
        Assert.Equal("Ambir Technology", scanners.GetProperty("scanners")[0].GetProperty("manufacturer").GetString());
    }

    [Fact]
    public async Task SimpleScanStreamsPagesAsJson()
    {
        daemon.LoadPaper("ambir-ds490", "short.png", sheets: 2);

        var scan = await daemon.PostJsonAsync("api/twain/scan",
            $"{{\"scannerName\":\"{Ambir}\",\"parameters\":{{\"duplexMode\":\"Duplex\",\"colorMode\":\"Grayscale\"}}}}");

        Assert.True(scan.GetProperty("success").GetBoolean());
        Assert.Equal(2, scan.GetProperty("imageCount").GetInt32());
        var page = scan.GetProperty("images")[1];
        // pageNumber counts from 1, so the second image is page 2.
        Assert.Equal(2, page.GetProperty("pageNumber").GetInt32());
        Assert.Equal(400, page.GetProperty("width").GetInt32());
        var png = Convert.FromBase64String(page.GetProperty("base64Data").GetString()!);
        // fileSizeBytes equals the decoded base64 length, and the spool folder under the fixture's
        // TMPDIR is empty once the scan returns.
        Assert.Equal(png.Length, page.GetProperty("fileSizeBytes").GetInt64());
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(daemon.Home, "tmp", "RALDANOSpool"), "*", SearchOption.AllDirectories));

        // The feeder is now empty, so the same request fails with 500 and success false; without
        // scannerName it is a 400.
        var empty = await daemon.Client.PostAsync("api/twain/scan", new StringContent($"{{\"scannerName\":\"{Ambir}\"}}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
        Assert.False((await DaemonFixture.ReadJsonAsync(empty)).GetProperty("success").GetBoolean());

        var unnamed = await daemon.Client.PostAsync("api/twain/scan", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, unnamed.StatusCode);
        await Twain("closeSource");
    }

    [Fact]
    public async Task CancelIsSent()
    {
        var cancel = await daemon.PostJsonAsync("api/twain/cancel", "{\"requestId\":\"r1\"}");

        Assert.True(cancel.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task AutoScanDeliversPaperOverServerSentEvents()
    {
        Assert.True(Success(await Twain("openSource", $"{{\"sourceName\":\"{Ambir}\"}}")));
        Assert.True((await daemon.PostJsonAsync("api/twain/autoscan/enable", "{\"parameters\":{\"resolution\":150}}")).GetProperty("success").GetBoolean());
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the event stream can be read
            // while it stays open.
            using var events = await daemon.Client.GetAsync("api/twain/autoscan/events", HttpCompletionOption.ResponseHeadersRead);
            using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
            // Paper is loaded only after subscribing, so the image event comes while this reader
            // listens.
            daemon.LoadPaper("ambir-ds490", "short.png");

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            string? line;
            // Skips other lines until the image event; a null line means the stream ended, failing
            // the test, and the token ends the wait after 30 seconds.
            while ((line = await reader.ReadLineAsync(timeout.Token)) != "event: image")
                Assert.NotNull(line);

            // The line after the event is "data: " followed by JSON; slicing off the prefix leaves
            // the page, carrying the 150 resolution set on enable.
            var data = JsonDocument.Parse((await reader.ReadLineAsync(timeout.Token))!["data: ".Length..]).RootElement;
            Assert.Equal(150, data.GetProperty("resolution").GetInt32());
            Assert.StartsWith("iVBOR", data.GetProperty("base64Data").GetString());
        }
        finally
        {
            // Auto-scan is disabled and the source closed in finally so no later test on the
            // shared daemon receives scans.
            Assert.True((await daemon.PostJsonAsync("api/twain/autoscan/disable", "")).GetProperty("success").GetBoolean());
            await Twain("closeSource");
        }
    }
}
