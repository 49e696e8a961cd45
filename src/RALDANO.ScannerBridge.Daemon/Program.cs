/*
 * Starts the scanner bridge daemon, or runs a one-shot certificate step, and returns the process
 * exit code. Main reads the stored settings first so they can shape the Serilog logger, then
 * checks for the certificate flags. Without a flag it starts the ImageCaptureCore device browser
 * and builds the ASP.NET Core host. It then sets the driver's headless preference, loads the
 * licence state and clears leftover spool files. The host runs on its own thread while the main
 * thread runs the main run loop; when the host ends, its thread stops the run loop, and Main then
 * stops the browser.
 */
using RALDANO.ScannerBridge.Api;
using RALDANO.ScannerBridge.Certificates;
using RALDANO.ScannerBridge.Contracts.Scanning;
using RALDANO.ScannerBridge.Contracts.Settings;
using RALDANO.ScannerBridge.Contracts.Transport;
using RALDANO.ScannerBridge.Core.Services;
using RALDANO.ScannerBridge.Daemon.Scanning;
using RALDANO.ScannerBridge.Daemon.Settings;
using RALDANO.ScannerBridge.Daemon.Transport;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog.Core;

namespace RALDANO.ScannerBridge.Daemon
{
    /// <summary>
    /// Entry point of the RALDANO Scanner Bridge daemon.
    /// Hosts the HTTP API (ASP.NET Core) and serves the ImageCaptureCore
    /// scanner to connected clients (<see cref="IASWCNScannerService"/>).
    /// </summary>
    public static class Program
    {
        /// <summary>Runtime-adjustable minimum log level, driven by <c>RALDANODaemonSettings.LogLevel</c>.</summary>
        public static readonly LoggingLevelSwitch LevelSwitch = new LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information);

        /// <summary>
        /// Returns 0 on success and 1 when a certificate step or the daemon fails, including any
        /// exception that escapes to the catch below.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Settings are read before any logger exists, because the log level, file logging
            // switch, directory and retention all come from them.
            var applicationSettings = RALDANOSettingsStore.ReadForStartup();

            // The parse ignores case, so "warning" sets Warning. A value that does not parse, such
            // as an empty string, leaves the switch at Information.
            if (Enum.TryParse<Serilog.Events.LogEventLevel>(applicationSettings.LogLevel, ignoreCase: true, out var level))
                LevelSwitch.MinimumLevel = level;

            // The level is controlled by the shared LevelSwitch, so later writes to
            // LevelSwitch.MinimumLevel take effect without rebuilding the logger. The override
            // keeps "Microsoft" sources at Warning or above whatever the switch says.
            var logConfiguration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

            if (applicationSettings.EnableLogging)
            {
                // One file per day, each capped at 1 GB.
                var logPath = Path.Combine(applicationSettings.LogDirectory, "daemon-.log");
                try
                {
                    // Creating a directory that already exists does nothing; a permission or path
                    // error lands in the catch and leaves console logging only.
                    Directory.CreateDirectory(applicationSettings.LogDirectory);

                    // The daily rolling interval makes Serilog insert a date stamp between
                    // "daemon-" and ".log". 1024L * 1024 * 1024 is 1,073,741,824 bytes, and the L
                    // keeps the product in long arithmetic. retainedFileCountLimit counts files,
                    // so LogRetainDays equals days only while there is one file per day.
                    logConfiguration.WriteTo.File(
                        logPath,
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        retainedFileCountLimit: applicationSettings.LogRetainDays);
                }
                catch (Exception fileException)
                {
                    // Not fatal: every log line still lands in the console.
                    Console.Error.WriteLine($"RALDANO: cannot log to {applicationSettings.LogDirectory} ({fileException.Message}); console only");
                }
            }

            // From here the static Log is usable, and the finally below flushes it on every exit
            // path, certificate modes included.
            Log.Logger = logConfiguration.CreateLogger();

            try
            {
                // --install-cert is checked first, so if both flags are given only the install
                // runs. Either mode returns before the host or run loop starts.
                if (args.Contains("--install-cert"))
                {
                    return InstallCertificate();
                }

                // Root step: trust the already-installed certificate.
                if (args.Contains("--trust-cert"))
                {
                    return TrustCertificate();
                }

                Log.Information("RALDANO Scanner Bridge daemon starting");
                // Reached only when neither certificate flag is present.
                return await RunWithMainRunLoopAsync(args);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "RALDANO Scanner Bridge daemon terminated unexpectedly");
                return 1;
            }
            finally
            {
                // Flushes buffered file output before the process exits, whatever path returned.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// The ICA device browser needs the main run loop, so the main thread runs
        /// the run loop and the ASP.NET host runs on a separate thread.
        /// </summary>
        private static async Task<int> RunWithMainRunLoopAsync(string[] args)
        {
            // A non-zero result is only logged; the daemon still starts and serves the API, but no
            // scanner is discovered.
            int browserResult = RALDANOMainRunLoop.StartBrowser();
            if (browserResult != 0)
            {
                Log.Error("ImageCaptureCore browser failed to start (shim result {Result}) — no scanner will be discovered", browserResult);
            }
            else
            {
                Log.Information("ImageCaptureCore device browser started");
            }

            // Building creates the service provider; the singletons are constructed when first
            // resolved, as with the scanner service resolved below.
            var host = CreateHostBuilder(args).Build();

            EnableDriverHeadlessMode();

            try
            {
                // The return value is ignored; the call is made so the three status properties
                // logged next hold the loaded licence state.
                LicenseHelper.IsLicenseValid();
                Log.Information(
                    "Licence state loaded — OCR={Ocr}, barcode={Barcode}, third-party scanners={ThirdParty}",
                    LicenseHelper.OcrActiveLicenceStatus,
                    LicenseHelper.BarcodeActiveLicenceStatus,
                    LicenseHelper.ThirdPartyScannerActiveLicenceStatus);
            }
            catch (Exception licenseException)
            {
                // Failing to read the licence must not stop the daemon — the paid
                // features simply stay off.
                Log.Warning(licenseException, "Could not load licence state — paid features stay disabled");
            }

            // Spool files found at startup are left over from a previous run.
            (host.Services.GetService<IASWCNScannerService>() as RALDANOImageCaptureScannerService)?.SweepOrphanedSpoolFiles();

            // Written only by the host thread and read after Join, which ensures the write is
            // seen.
            int exitCode = 0;
            var hostThread = new Thread(() =>
            {
                try
                {
                    // Blocks this thread until the host shuts down, for example on a termination
                    // signal handled by the default console lifetime.
                    host.RunAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.Fatal(e, "Host terminated unexpectedly");
                    exitCode = 1;
                }
                finally
                {
                    // Runs whether the host stopped normally or failed, so the blocked
                    // RALDANOMainRunLoop.Run call below always returns.
                    RALDANOMainRunLoop.Stop();
                }
            })
            { Name = "RALDANO Host" };
            // The host starts only after the licence load and the spool sweep above have finished.
            hostThread.Start();

            // Licence state refreshed in the background so startup is not blocked.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Exceptions are caught inside the task, because nothing awaits it.
                    await LicenseHelper.RevalidateAsync();
                }
                catch (Exception licenseException)
                {
                    Log.Warning(licenseException, "Licence revalidation failed — using the local licence state");
                }
            });
            // Blocks the main thread, serving the run loop the device browser needs, until the
            // host thread calls Stop.
            RALDANOMainRunLoop.Run();
            // Waits until the host thread has finished, so exitCode is final when read.
            hostThread.Join();

            // The browser is stopped only after the host thread has ended.
            RALDANOMainRunLoop.StopBrowser();

            await Task.CompletedTask;
            return exitCode;
        }

        /// <summary>
        /// Sets HeadlessMode on the Ambir driver preferences, so the driver does not
        /// prompt on an empty feeder, which this daemon cannot answer.
        /// </summary>
        private static void EnableDriverHeadlessMode()
        {
            // The preferences domain that the defaults tool writes HeadlessMode into.
            const string domain = "com.ambir.scan.test";
            try
            {
                // ArgumentList passes each argument to /usr/bin/defaults as it stands, without a
                // shell, so the call is "defaults write <domain> HeadlessMode -bool YES". Only
                // standard error is redirected, because only it is read.
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/bin/defaults",
                    ArgumentList = { "write", domain, "HeadlessMode", "-bool", "YES" },
                    RedirectStandardError = true,
                    UseShellExecute = false,
                });

                if (process is null)
                {
                    Log.Warning("Could not run /usr/bin/defaults to set {Domain} HeadlessMode", domain);
                    return;
                }

                // Waits at most 5000 ms. If the process is still running then, reading ExitCode
                // throws, and the catch below logs a warning.
                process.WaitForExit(5000);
                if (process.ExitCode == 0)
                {
                    Log.Information("Scanner driver headless mode enabled ({Domain})", domain);
                }
                else
                {
                    Log.Warning("Setting {Domain} HeadlessMode failed: {Error}", domain, process.StandardError.ReadToEnd().Trim());
                }
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Could not set {Domain} HeadlessMode — the driver may prompt on an empty feeder, which this daemon cannot answer", domain);
            }
        }

        /// <summary>
        /// Creates the dev certificate and imports it WITHOUT trusting it, so the next
        /// launch can serve HTTPS.
        /// </summary>
        private static int InstallCertificate()
        {
            // Refused under root, because the key must land in the invoking user's keychain.
            if (Environment.IsPrivilegedProcess)
            {
                Log.Error("Do not run --install-cert as root: the key would land in root's keychain, where the daemon cannot read it. Run it as your own user, then run --trust-cert with sudo.");
                return 1;
            }

            // The running executable and the daemon executable beside it must both
            // be able to read the key.
            var partitionPaths = new List<string> { Environment.ProcessPath! };
            // The extra path is added only if that file exists beside the executable, and only
            // once, so running as that executable itself does not list it twice.
            string companionPath = Path.Combine(AppContext.BaseDirectory, "CalveTia");
            if (File.Exists(companionPath) && !partitionPaths.Contains(companionPath))
            {
                partitionPaths.Add(companionPath);
            }

            // The listed application paths are passed to the store as those allowed to read the
            // key.
            var store = new RALDANOMacKeychainCertificateStore(trustedApplicationPaths: partitionPaths);

            // A new self-signed certificate is created on every --install-cert run.
            var certificate = RALDANOCertificateFactory.CreateSelfSigned(RALDANOCertificateFactory.DefaultSubject, RALDANOCertificateFactory.DefaultValidityYears);
            store.Install(certificate);

            Log.Information("Certificate installed: {Subject} ({Thumbprint})", certificate.Subject, certificate.Thumbprint);
            Log.Warning("Not yet trusted — a browser will refuse the connection. Now run:  sudo {Path} --trust-cert", Environment.ProcessPath);
            return 0;
        }

        /// <summary>
        /// Imports the installed certificate into the System keychain as trusted. No
        /// key is involved, so no keychain password is requested — only root rights.
        /// </summary>
        private static int TrustCertificate()
        {
            // No trusted application paths are given, because trusting needs only the certificate
            // and no key access.
            var store = new RALDANOMacKeychainCertificateStore(null);
            // Running under sudo, the certificate belongs to the user who installed
            // it, in their own login keychain.
            var userName = Environment.GetEnvironmentVariable("SUDO_USER");
            // Without SUDO_USER, meaning the step was not started through sudo, the current user's
            // own login keychain is used.
            var keychain = userName is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Keychains/login.keychain-db")
                : Path.Combine("/Users", userName, "Library/Keychains/login.keychain-db");
            // A null result means no certificate with the default subject was found in that
            // keychain.
            var pem = RALDANOMacKeychainCertificateStore.ExportPemFromKeychain(RALDANOCertificateFactory.DefaultSubject, keychain);
            if (pem is null)
            {
                Log.Error("No certificate found in {Keychain}. Run --install-cert first, as your own user.", keychain);
                return 1;
            }

            try
            {
                store.TrustPem(pem);
                Log.Information("Certificate from {Keychain} is now trusted for SSL", keychain);
                return 0;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Could not set system trust — this must run as root");
                return 1;
            }
        }

        /// <summary>
        /// Sources added later override earlier ones: appsettings.json, then RALDANO_-prefixed
        /// environment variables with the prefix stripped, then the command line. All three come
        /// after the sources CreateDefaultBuilder adds itself.
        /// </summary>
        private static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureAppConfiguration(config =>
                {
                    config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                    config.AddEnvironmentVariables(prefix: "RALDANO_");
                    config.AddCommandLine(args);
                })
                .ConfigureServices((context, services) =>
                {
                    // Binds the ServiceSettings section for services that take
                    // RALDANOServiceSettings as options.
                    services.Configure<RALDANOServiceSettings>(context.Configuration.GetSection("ServiceSettings"));
                    // The same switch instance the logger reads is registered, so services that
                    // resolve it change the live log level.
                    services.AddSingleton(LevelSwitch);

                    // The settings store also serves as the settings provider.
                    services.AddSingleton<RALDANOSettingsStore>();
                    // Forwarding registration: both types resolve to one shared store instance
                    // rather than two.
                    services.AddSingleton<IASWCNSettingsProvider>(sp => sp.GetRequiredService<RALDANOSettingsStore>());

                    // The model catalog instance also serves as the supported models provider.
                    services.AddSingleton<RALDANOIcaModelCatalog>();
                    services.AddSingleton<IASWCNOcrService, RALDANOVisionOcrService>();
                    services.AddSingleton<IASWCNBarcodeService, RALDANOVisionBarcodeService>();
                    // The supported models provider resolves to the same catalog instance as
                    // RALDANOIcaModelCatalog.
                    services.AddSingleton<IASWCNSupportedModelsProvider>(sp => sp.GetRequiredService<RALDANOIcaModelCatalog>());
                    services.AddSingleton<IASWCNScannerService, RALDANOImageCaptureScannerService>();
                    services.AddSingleton<RALDANO.ScannerBridge.Core.Services.RALDANOAutoScanService>();
                    services.AddSingleton<IASWCNScannerTransport, RALDANOInProcessTransport>();
                    services.AddSingleton<RALDANO.ScannerBridge.Api.Interfaces.IASWCNRequestQueue, RALDANO.ScannerBridge.Api.Services.RALDANORequestQueue>();
                    services.AddSingleton<RALDANO.ScannerBridge.Api.Interfaces.IASWCNScanRequestHandler, RALDANO.ScannerBridge.Api.Services.RALDANOScanRequestHandler>();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Serve HTTPS when the dev certificate is installed, HTTP otherwise.
                    webBuilder.ConfigureKestrel((context, options) =>
                    {
                        // The section is read directly here, not through options; a missing
                        // section yields a default-constructed settings object.
                        var settings = context.Configuration.GetSection("ServiceSettings")
                            .Get<RALDANOServiceSettings>() ?? new RALDANOServiceSettings();
                        // A Port of 0 or less falls back to 53052; any positive value is used as
                        // it stands.
                        int port = settings.Port <= 0 ? 53052 : settings.Port;

                        var store = new RALDANOMacKeychainCertificateStore(null);
                        // Kestrel configuration builds its own store with no trusted paths and
                        // only looks the certificate up by its default subject.
                        var certificate = store.Find(RALDANOCertificateFactory.DefaultSubject);
                        // The "== true" comparison is false both for a null certificate and for
                        // one without a usable private key, and either case takes the HTTP branch.
                        if (certificate?.HasPrivateKey == true)
                        {
                            // ListenLocalhost binds the loopback interfaces only, so the API
                            // cannot be reached from other machines.
                            options.ListenLocalhost(port, listen => listen.UseHttps(certificate));
                            Log.Information("Listening on https://localhost:{Port} ({Thumbprint})", port, certificate.Thumbprint);
                        }
                        else
                        {
                            Log.Warning(certificate is null
                                ? "No certificate found — falling back to HTTP. Run --install-cert."
                                : "Certificate found but its private key is not usable — falling back to HTTP.");
                            options.ListenLocalhost(port);
                        }
                    });
                    // Pipeline and endpoints come from Startup, which the host builds after the
                    // services registered above.
                    webBuilder.UseStartup<Startup>();
                });
    }
}
