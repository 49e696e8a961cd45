// BriveRen.Client example: activate and validate a licence key, ask the licensing server for the
// licence info, the prices and the customer's licences, keep a session alive with the heartbeat,
// and look at the customer's B2C sign-in. Usage: BriveRenClientExample [LICENCE-KEY]
using BriveRen.Client;
using BriveRen.Client.Auth;
using BriveRen.Client.Heartbeat;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;

// The first command-line argument is the key; without one, the sample key is used.
var key = args.FirstOrDefault() ?? "ABCD-1234-EFGH-5678-IJKL";
// The URL comes from RALDANO_LICENSING_URL when set. The licence file lands at license.json under
// the temp folder's BriveRenClientExample directory.
var options = new LicenseManagerOptions
{
    ServerBaseUrl = Environment.GetEnvironmentVariable("RALDANO_LICENSING_URL") ?? "https://licensing.vendor.example/",
    AppId = "RALDANO",
    LocalStoragePath = Path.Combine(Path.GetTempPath(), "BriveRenClientExample"),
    HmacKey = "example-signing-key",
    B2CClientId = "11111111-2222-3333-4444-555555555555",
    B2CAuthority = "https://example.b2clogin.com/tfp/example.onmicrosoft.com/B2C_1_signin",
    B2CScopes = ["openid"]
};

var apiClient = new LicenseApiClient(new HttpClient { BaseAddress = new Uri(options.ServerBaseUrl) });
// The code comes from running ioreg, so this example runs only on macOS.
var machineCode = new MacOsMachineCodeProvider();
// No auth provider is passed; the manager works from key and machine code alone.
var manager = new LicenseManager(apiClient, machineCode, new MacOsLicenseStorage(options), options);

// The licence is stored only when activation succeeds with a licence marked valid.
var activation = await manager.ActivateAsync(key);
Console.WriteLine($"Activate: success={activation.Success}, {activation.Message}");

var validation = await manager.ValidateAsync(key);
// ValidateAsync saves the licence on a valid answer, so this reads back and checks the signed file
// it just wrote.
Console.WriteLine($"Validate: valid={validation.IsValid}, stored licence: {manager.GetLocalLicense()?.LicenseKey ?? "none"}");

// Goes to the API client directly, so nothing from here down is written to local storage.
var info = await apiClient.GetInfoAsync(key);
Console.WriteLine($"Licence info: {(info is null ? "none (refused)" : "received")}");

var prices = await apiClient.GetPricesAsync(options.AppId);
Console.WriteLine($"Prices: success={prices.Success}, {prices.Message}");

var licences = await apiClient.GetCustomerLicensesAsync("customer@example.com");
Console.WriteLine($"Customer licences: success={licences.Success}, {licences.Message}");

// Disposed when the program ends, after StopAsync has already run.
using var heartbeat = new HeartbeatBackgroundService(apiClient);
heartbeat.LicenseLost += (_, lost) => Console.WriteLine($"Licence lost: {lost.Reason}");
// Falls back to a placeholder token when activation returned no session.
heartbeat.Start(key, machineCode.GetMachineCode(), activation.SessionToken ?? "no-session");
await heartbeat.StopAsync();
Console.WriteLine("Heartbeat: started, then stopped; its session release is best effort");

var auth = new MsalCustomerAuthProvider(options);
Console.WriteLine($"Signed in: {auth.IsSignedIn}, as {auth.CurrentUserEmail ?? "nobody"}");
Console.WriteLine($"Silent sign-in: {await auth.AcquireTokenSilentAsync() ?? "no cached account"}");
Console.WriteLine("Interactive sign-in needs the B2C sign-in service, which is not reachable here.");
