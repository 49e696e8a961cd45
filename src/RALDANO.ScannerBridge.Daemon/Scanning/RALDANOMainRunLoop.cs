/*
 * Exposes four functions of the native shim to managed code as static methods on macOS: starting
 * and stopping the scanner browser, and running and stopping the main loop.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALDANO.ScannerBridge.Daemon.Scanning;

[SupportedOSPlatform("macos")]
internal static class RALDANOMainRunLoop
{
    private const string Library = "libRALDANOScannerBridgeShim";

    [DllImport(Library, EntryPoint = "raldano_main_loop_run")]
    private static extern int LoopRun();

    [DllImport(Library, EntryPoint = "raldano_main_loop_stop")]
    private static extern int LoopStop();

    // These are the plain C names exported by the native shim.
    [DllImport(Library, EntryPoint = "raldano_scanner_start")]
    private static extern int BrowserStart();

    [DllImport(Library, EntryPoint = "raldano_scanner_stop")]
    private static extern int BrowserStop();

    public static int StartBrowser() => BrowserStart();
    public static int StopBrowser() => BrowserStop();
    /// <summary>
    /// Run and Stop discard the shim's integer result, while StartBrowser and StopBrowser return it
    /// to the caller.
    /// </summary>
    public static void Run() => LoopRun();
    public static void Stop() => LoopStop();
}
