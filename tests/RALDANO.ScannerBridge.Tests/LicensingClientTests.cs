/*
 * Tests LicenseManager, MacOsLicenseStorage and LicenseApiClient against AnsweringHandler, which
 * returns one fixed status and body and keeps every request. Each test gets its own temp folder as
 * local storage, deleted in Dispose, and a fixed machine code, so what the manager sends and
 * stores can be checked: refused calls store nothing, a licence file with a wrong signature loads
 * as null, and HTTP errors become unsuccessful responses with a message built from the status and
 * trimmed body.
 */
using System.Net;
using System.Text;
using BriveRen.Client;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;
using BriveRen.Shared.DTOs;

namespace RALDANO.ScannerBridge.Tests;

/// <summary>Answers every request with one status and body, as a refusing licensing server does.</summary>
internal sealed class AnsweringHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    /// <summary>
    /// Kept so tests can read the request body and URI after the call.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}

public sealed class LicensingClientTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("raldano-licence-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private sealed class FixedMachineCode : IMachineCodeProvider
    {
        public string GetMachineCode() => "TEST-MACHINE";
    }

    private static LicenseApiClient Client(AnsweringHandler handler)
        => new(new HttpClient(handler) { BaseAddress = new Uri("http://licensing.test/") });

    private (LicenseManager Manager, AnsweringHandler Handler) Manager(HttpStatusCode status, string body)
    {
        var handler = new AnsweringHandler(status, body);
        // Storage points at the per-test folder, so an empty folder shows nothing was saved.
        var options = new LicenseManagerOptions { AppId = "RALDANO", LocalStoragePath = _folder, HmacKey = "test-key" };
        return (new LicenseManager(Client(handler), new FixedMachineCode(), new MacOsLicenseStorage(options), options), handler);
    }

    [Fact]
    public async Task RefusedActivationStoresNothing()
    {
        var (manager, handler) = Manager(HttpStatusCode.Forbidden, "{\"message\":\"refused\"}");

        var response = await manager.ActivateAsync("ABCD-1234-EFGH-5678-IJKL");

        Assert.False(response.Success);
        Assert.Equal("Server returned 403 Forbidden. {\"message\":\"refused\"}", response.Message);
        // The activation request carries the code from FixedMachineCode.
        Assert.Contains("\"machineCode\":\"TEST-MACHINE\"", await handler.Requests[0].Content!.ReadAsStringAsync());
        Assert.Null(manager.GetLocalLicense());
        Assert.Empty(Directory.EnumerateFiles(_folder));
    }

    [Fact]
    public async Task RefusedValidationIsNotValid()
    {
        var (manager, _) = Manager(HttpStatusCode.Forbidden, "");

        var license = await manager.ValidateAsync("ABCD-1234-EFGH-5678-IJKL");

        Assert.False(license.IsValid);
        Assert.Null(manager.GetLocalLicense());
    }

    [Fact]
    public async Task DeactivationWithoutLicenceAsksNoServer()
    {
        // Even a server that would answer success is never called, since there is no local licence
        // to deactivate.
        var (manager, handler) = Manager(HttpStatusCode.OK, "{\"success\":true}");

        var response = await manager.DeactivateAsync();

        Assert.False(response.Success);
        Assert.False(string.IsNullOrEmpty(response.Message));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void LicenceFileWithWrongSignatureLoadsAsNone()
    {
        // The payload claims a valid licence, but the signature is not one made from it with
        // test-key, so Load returns null rather than that licence.
        var payload = "{\"LicenseKey\":\"ABCD-1234-EFGH-5678-IJKL\",\"IsValid\":true,\"Features\":[\"OCR\"]}";
        File.WriteAllText(Path.Combine(_folder, "license.json"),
            $"{{\"Payload\":{System.Text.Json.JsonSerializer.Serialize(payload)},\"Signature\":\"{Convert.ToBase64String(new byte[32])}\"}}");
        var options = new LicenseManagerOptions { LocalStoragePath = _folder, HmacKey = "test-key" };

        Assert.Null(new MacOsLicenseStorage(options).Load());
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", "Server returned 404 Not Found.")]
    [InlineData(HttpStatusCode.InternalServerError, "  oops  ", "Server returned 500 Internal Server Error. oops")]
    [InlineData(HttpStatusCode.OK, "null", "Failed to deserialize response.")]
    public async Task ErrorsAreMappedIntoTheResponse(HttpStatusCode status, string body, string message)
    {
        var response = await Client(new AnsweringHandler(status, body)).HeartbeatAsync(new HeartbeatRequest());

        Assert.False(response.Success);
        Assert.Equal(message, response.Message);
    }

    [Fact]
    public async Task LongErrorBodyIsCutAt500Characters()
    {
        // 1200 characters are cut to the first 500 plus an ellipsis, and the provider falls back
        // to none on error.
        var body = new string('x', 1200);

        var response = await Client(new AnsweringHandler(HttpStatusCode.BadGateway, body)).CheckSubscriptionProviderAsync("a@b.test");

        Assert.Equal("Server returned 502 Bad Gateway. " + new string('x', 500) + "…", response.Message);
        Assert.Equal("none", response.Provider);
    }

    [Fact]
    public async Task GetInfoAnswersNullOnError()
    {
        var handler = new AnsweringHandler(HttpStatusCode.Forbidden, "{}");

        // The key is escaped into the query, & to %26 and = to %3D, and a 403 yields null rather
        // than an exception.
        Assert.Null(await Client(handler).GetInfoAsync("A&B=C"));
        Assert.EndsWith("licenseKey=A%26B%3DC", handler.Requests[0].RequestUri!.ToString());
    }
}
