/*
 * Starts a scanner bridge daemon as a separate bash process, isolated in its own temporary HOME
 * with a copied stub scanner tree, a generated driver plist and a free loopback port, then waits
 * for it to answer over HTTP. InitializeAsync must run before Client is used: it prepares the
 * files, launches the process through Command, gathers stdout and stderr into a locked buffer read
 * through Output, and polls the version endpoint. DisposeAsync kills the process tree and deletes
 * HOME. The JSON helpers parse bodies without checking status codes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>
/// The daemon started as its own process through the README's start command, on a free port, with
/// HOME in a temp folder, its scanners a copy of stubs/scanners, and a driver plist that names the
/// Ambir sample after its model.
/// </summary>
public sealed class DaemonFixture : IAsyncLifetime
{
    public const string AmbirModelName = "Ambir ImageScan Pro 490i";

    /// <summary>
    /// Found once per run by walking up from the test output folder until the folder holding
    /// RALDANOScannerBridge.slnx is reached.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    private readonly StringBuilder _output = new();
    private Process? _process;

    /// <summary>
    /// Created when the fixture is constructed, so every instance, including one a test builds
    /// itself, gets its own HOME.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("raldano-home-").FullName;
    public string ScannerDir => Path.Combine(Home, "scanners");
    public int Port { get; } = FreePort();
    public HttpClient Client { get; private set; } = null!;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public async Task InitializeAsync()
    {
        // Copies keep their path relative to stubs/scanners, so a stub's feeder folder lands at
        // ScannerDir/<scanner>/feeder.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(RepoRoot, "stubs", "scanners"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(ScannerDir, Path.GetRelativePath(Path.Combine(RepoRoot, "stubs", "scanners"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var resources = Directory.CreateDirectory(Path.Combine(Home, "Library/Image Capture/Devices/AmbirScan.app/Contents/Resources"));
        File.WriteAllText(Path.Combine(resources.FullName, "DeviceMatchingInfo.plist"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>usb</key><dict>" +
            "<key>IOUSBDevice</key><array><dict><key>Product Identification</key><string>" + AmbirModelName + "</string>" +
            "<key>idVendor</key><integer>7628</integer><key>idProduct</key><integer>0x0490</integer></dict></array></dict></dict></plist>");

        _process = Process.Start(Command(Home, ScannerDir, $"--ServiceSettings:Port={Port}"))!;
        // Handlers are attached before the reads begin so no early line is lost; a null e.Data at
        // stream end appends an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/"), Timeout = TimeSpan.FromSeconds(60) };
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (true)
        {
            try
            {
                // A refused connection is swallowed only while the 120-second deadline is open and
                // the process runs, otherwise it propagates; a non-success status falls through to
                // the checks below.
                if ((await Client.GetAsync("api/twain/version")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
            }

            if (DateTime.UtcNow > deadline || _process.HasExited)
                throw new InvalidOperationException("The daemon did not start:\n" + Output);
            await Task.Delay(500);
        }
    }

    public Task DisposeAsync()
    {
        // The whole tree is killed so processes the script started end with bash, and waiting for
        // exit lets HOME be deleted.
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        Directory.Delete(Home, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>stubs/run-daemon.sh with these arguments, HOME and scanner folder.</summary>
    public static ProcessStartInfo Command(string home, string scannerDir, params string[] args)
    {
        var startInfo = new ProcessStartInfo("bash")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = home
        };
        startInfo.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", "run-daemon.sh"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        startInfo.Environment["HOME"] = home;
        startInfo.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
        startInfo.Environment["RALDANO_SCANNER_DIR"] = scannerDir;
        // Removing XDG_DATA_HOME keeps the runner's value out of the daemon, so settings land
        // under HOME/.local/share as DaemonTests expects.
        startInfo.Environment.Remove("XDG_DATA_HOME");
        return startInfo;
    }

    /// <summary>Puts copies of a test image into a scanner's feeder, as sheets named in order.</summary>
    public void LoadPaper(string scanner, string image, int sheets = 1)
    {
        // Sheets are named sheet0.png upward; File.Copy throws if a sheet of that name is still in
        // the feeder.
        for (var i = 0; i < sheets; i++)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", image), Path.Combine(ScannerDir, scanner, "feeder", $"sheet{i}.png"));
    }

    public async Task<JsonElement> GetJsonAsync(string path) => await ReadJsonAsync(await Client.GetAsync(path));

    public async Task<JsonElement> PostJsonAsync(string path, string json)
        => await ReadJsonAsync(await Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")));

    public static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
        => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port; the listener is disposed on return,
        // freeing the port for the daemon.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RALDANOScannerBridge.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Tests in the daemon collection share one DaemonFixture and run one after another, so an open
/// source or a saved setting carries into the next test.
/// </summary>
[CollectionDefinition("daemon")]
public class DaemonCollection : ICollectionFixture<DaemonFixture>
{
}
