/*
 * Tests the licensing client's heartbeat and sign-in parts with no licensing server: a handler
 * that fails every request records the paths asked for, showing StopAsync sends one release and
 * hides its failure, while MsalCustomerAuthProvider construction rejects a missing client id or
 * authority and reports no user with an empty cache.
 */
using BriveRen.Client.Auth;
using BriveRen.Client.Heartbeat;
using BriveRen.Client.Http;
using BriveRen.Client.Models;

namespace RALDANO.ScannerBridge.Tests;

public class HeartbeatAndSignInTests
{
    /// <summary>A licensing server that cannot be reached: every request fails.</summary>
    private sealed class UnreachableHandler : HttpMessageHandler
    {
        public List<string> Paths { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            // The path is recorded first, then HttpRequestException imitates a refused connection.
            throw new HttpRequestException("Connection refused");
        }
    }

    private static LicenseManagerOptions SignInOptions() => new()
    {
        B2CClientId = "11111111-2222-3333-4444-555555555555",
        B2CAuthority = "https://example.b2clogin.com/tfp/example.onmicrosoft.com/B2C_1_signin"
    };

    [Fact]
    public async Task StopReleasesTheSessionOnceAndSwallowsAFailedRelease()
    {
        var handler = new UnreachableHandler();
        using var heartbeat = new HeartbeatBackgroundService(new LicenseApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://licensing.test/") }));
        heartbeat.Start("ABCD-1234-EFGH-5678-IJKL", "MACHINE", "SESSION");

        // The second stop sends nothing, so one release path is recorded, and neither call throws
        // though the release failed.
        await heartbeat.StopAsync();
        await heartbeat.StopAsync();

        Assert.Equal(["/api/license/release"], handler.Paths);
    }

    [Theory]
    [InlineData(null, "https://example.b2clogin.com/tfp/example.onmicrosoft.com/B2C_1_signin")]
    [InlineData("11111111-2222-3333-4444-555555555555", "")]
    public void SignInNeedsAClientIdAndAnAuthority(string? clientId, string authority)
    {
        var options = new LicenseManagerOptions { B2CClientId = clientId, B2CAuthority = authority };

        Assert.Throws<ArgumentException>(() => new MsalCustomerAuthProvider(options));
    }

    [Fact]
    public async Task WithAnEmptyCacheNobodyIsSignedIn()
    {
        var auth = new MsalCustomerAuthProvider(SignInOptions());

        Assert.False(auth.IsSignedIn);
        Assert.Null(auth.CurrentUserEmail);
        Assert.Null(await auth.AcquireTokenSilentAsync());
    }
}
