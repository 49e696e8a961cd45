/*
 * Runs the daemon's --install-cert and --trust-cert commands as child processes, drives the
 * keychain store directly, and checks which certificate the manager picks among several in the
 * CurrentUser store. A module initializer sets HOME to a fresh temp folder and puts stubs/bin
 * first on PATH before any test runs, and every child process inherits both. Tests that write the
 * System keychain save its text first and restore it in finally.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RALDANO.ScannerBridge.Certificates;
using RALDANO.ScannerBridge.Contracts.Settings;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>
/// The certificate commands, the keychain store through the `security` stand-in and the manager's
/// lookup in the .NET stores. Root runs them, as CI does; the installing user is nobody.
/// </summary>
public class CertificateTests
{
    /// <summary>
    /// A fixed path outside HOME, so each test that writes it saves and restores the file itself.
    /// </summary>
    private const string SystemKeychain = "/Library/Keychains/System.keychain";

    /// <summary>This test process keeps its keychains and .NET stores in a temp HOME, and finds `security` as the daemon does.</summary>
    [ModuleInitializer]
    internal static void UseTempHomeAndStandIns()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("raldano-tests-").FullName);
        // Prepending makes the stub commands shadow same-named system ones; ':' is the Unix PATH
        // separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(DaemonFixture.RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Puts back the System keychain as a test found it, or removes it when there was none.</summary>
    private static void RestoreSystemKeychain(string? before)
    {
        // No earlier content means the test created the file, so it is deleted rather than left
        // behind.
        if (before is null) File.Delete(SystemKeychain); else File.WriteAllText(SystemKeychain, before);
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(Process process)
    {
        // Both streams are read before waiting, so a child that fills one pipe cannot block while
        // the other goes unread.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Stdout and stderr are joined, so an assertion finds a message in either stream.
        return (process.ExitCode, await output + await error);
    }

    /// <summary>Runs the start command as nobody, with the home that --trust-cert looks under.</summary>
    private static Process StartAsNobody(string home, params string[] args)
    {
        var command = DaemonFixture.Command(home, Path.Combine(DaemonFixture.RepoRoot, "stubs", "scanners"), args);
        // Hands the whole home to nobody first, so the unprivileged child can write there; chown
        // finishes before the start.
        Process.Start("chown", ["-R", "nobody:nogroup", home]).WaitForExit();
        command.FileName = "setpriv";
        // Inserted in order at the front, so the line becomes setpriv with these options, then
        // bash followed by the fixture's own arguments; the fixture's FileName is replaced.
        string[] asNobody = ["--reuid=nobody", "--regid=nogroup", "--clear-groups", "bash"];
        for (var i = 0; i < asNobody.Length; i++)
            command.ArgumentList.Insert(i, asNobody[i]);
        return Process.Start(command)!;
    }

    [Fact]
    public async Task InstallCertIsRefusedAsRoot()
    {
        var home = Directory.CreateTempSubdirectory("raldano-root-").FullName;

        var (exitCode, output) = await RunAsync(Process.Start(DaemonFixture.Command(home, home, "--install-cert"))!);

        // Exit code 1 together with the message separates the refusal from other failures.
        Assert.Equal(1, exitCode);
        Assert.Contains("Do not run --install-cert as root", output);
        // The refusal must come before anything is written, so no Keychains folder may appear
        // under the home.
        Assert.False(Directory.Exists(Path.Combine(home, "Library", "Keychains")));
    }

    [Fact]
    public async Task InstalledAndTrustedCertificateServesHttps()
    {
        // Fixed rather than temporary, because it must be the home that --trust-cert looks under
        // for the user nobody.
        const string home = "/Users/nobody";
        var systemBefore = File.Exists(SystemKeychain) ? File.ReadAllText(SystemKeychain) : null;
        Directory.CreateDirectory(home);
        Process? daemon = null;
        try
        {
            var install = await RunAsync(StartAsNobody(home, "--install-cert"));
            // The command's output becomes the failure message, so a failing step shows why it
            // failed.
            Assert.True(install.ExitCode == 0, install.Output);

            // Trust runs as this root process from a separate temp home, with SUDO_USER naming
            // nobody as the installing user.
            var trust = DaemonFixture.Command(Directory.CreateTempSubdirectory().FullName, home, "--trust-cert");
            trust.Environment["SUDO_USER"] = "nobody";
            var trusted = await RunAsync(Process.Start(trust)!);
            Assert.True(trusted.ExitCode == 0, trusted.Output);

            // The daemon runs as nobody on a free port, overriding ServiceSettings:Port through a
            // command-line argument.
            var port = DaemonFixture.FreePort();
            daemon = StartAsNobody(home, $"--ServiceSettings:Port={port}");
            // Splitting on the END marker leaves the text after the last certificate as the final
            // piece, so [^2] is the last certificate's body; the marker is added back. Example:
            // two certificates give three pieces, and [^2] is the second certificate.
            var authority = X509Certificate2.CreateFromPem(File.ReadAllText(SystemKeychain).Split("-----END CERTIFICATE-----")[^2] + "-----END CERTIFICATE-----");
            using var client = new HttpClient(new HttpClientHandler
            {
                // A client that trusts the System keychain's certificate, as curl --cacert does.
                ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                {
                    using var chain = new X509Chain();
                    // With the System keychain's last certificate as the only root, the chain
                    // builds only if the server's certificate leads back to it; revocation
                    // checking is off.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.CustomTrustStore.Add(authority);
                    return chain.Build(certificate!);
                }
            });

            // Polls every half second while the daemon starts; after 120 retries, about a minute,
            // the filter stops matching and the exception fails the test.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var version = await client.GetStringAsync($"https://localhost:{port}/api/twain/version");
                    // A substring match on the raw text, so it expects compact JSON with no space
                    // after the colon.
                    Assert.Contains("\"success\":true", version);
                    break;
                }
                catch (HttpRequestException) when (attempt < 120)
                {
                    await Task.Delay(500);
                }
            }
        }
        finally
        {
            // Runs even when an assertion fails: kills the daemon and its children, restores the
            // System keychain and removes the fixed home.
            daemon?.Kill(entireProcessTree: true);
            RestoreSystemKeychain(systemBefore);
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public void KeychainStoreInstallsTrustsAndUninstalls()
    {
        const string subject = "CN=RALDANO Store Test";
        var systemBefore = File.Exists(SystemKeychain) ? File.ReadAllText(SystemKeychain) : null;
        var store = new RALDANOMacKeychainCertificateStore(trustedApplicationPaths: ["/usr/bin/true"]);
        var generated = RALDANOCertificateFactory.CreateSelfSigned(subject, 1);
        try
        {
            store.Install(generated);
            var found = store.Find(subject);
            Assert.Equal(generated.Thumbprint, found!.Thumbprint);
            Assert.True(found.HasPrivateKey);
            // Installing alone must not trust the certificate; IsTrusted turns true only after
            // Trust.
            Assert.False(store.IsTrusted(subject));

            store.Trust(generated);
            Assert.True(store.IsTrusted(subject));

            store.Uninstall(subject);
            Assert.Null(store.Find(subject));
            // A second Uninstall of a subject that is already gone must not throw.
            store.Uninstall(subject);
        }
        finally
        {
            RestoreSystemKeychain(systemBefore);
        }
    }

    /// <summary>
    /// Validity starts a day back so the certificate is already valid now; it lands in CurrentUser
    /// My under the temp HOME.
    /// </summary>
    private static X509Certificate2 AddToCurrentUser(string subject, TimeSpan lifetime)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.Add(lifetime));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }

    private static RALDANOCertificateManager Manager(string subject, string? thumbprint)
        => new(NullLogger<RALDANOCertificateManager>.Instance,
            Options.Create(new RALDANOServiceSettings { CertificateSubject = subject, CertificateThumbprint = thumbprint }));

    [Fact]
    public async Task ManagerPrefersTheThumbprintAndPassesOverOneExpiringWithinADay()
    {
        const string subject = "CN=RALDANO Manager Test";
        // Three certificates share one subject: one lasting a year, one lasting two years, and one
        // expiring in 12 hours.
        var year = AddToCurrentUser(subject, TimeSpan.FromDays(365));
        var twoYears = AddToCurrentUser(subject, TimeSpan.FromDays(730));
        var expiring = AddToCurrentUser(subject, TimeSpan.FromHours(12));

        // A valid named thumbprint wins even though a longer-lived certificate with the same
        // subject exists.
        Assert.Equal(year.Thumbprint, (await Manager(subject, year.Thumbprint).EnsureCertificateExistsAsync()).Thumbprint);

        // Naming the 12-hour certificate, which expires within a day, makes the manager fall back
        // to the two-year one.
        var manager = Manager(subject, expiring.Thumbprint);
        var chosen = await manager.EnsureCertificateExistsAsync();
        Assert.Equal(twoYears.Thumbprint, chosen.Thumbprint);
        Assert.True(chosen.HasPrivateKey);
        Assert.True(manager.IsCertificateValid());

        // Once the two-year certificate is removed and no thumbprint is given, the one-year
        // certificate is chosen and the expiring one is still passed over.
        await manager.RemoveCertificateAsync();
        Assert.Null(manager.GetCertificateThumbprint());
        Assert.Equal(year.Thumbprint, (await Manager(subject, null).EnsureCertificateExistsAsync()).Thumbprint);

        // With no certificate under the subject and no thumbprint, the manager throws instead of
        // returning one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager("CN=RALDANO Nobody", null).EnsureCertificateExistsAsync());
    }
}
