/*
 * Holds the process-wide license state in static members. The static constructor picks an
 * OS-specific machine code provider and storage, builds the license manager, and starts the
 * machine-code lookup in the background. IsLicenseValid applies the locally stored license, and
 * RevalidateAsync asks the server again only when that license has expired. ActivateLicense
 * deactivates the current key before activating the new one. Each path ends by setting or clearing
 * the same feature flags, activation flag and masked key display, which callers read afterwards.
 */
using System.Runtime.InteropServices;
using BriveRen.Client;
using BriveRen.Client.Auth;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;
using BriveRen.Shared.DTOs;

namespace RALDANO.ScannerBridge.Core.Services;

/// <summary>
/// The static constructor runs before any static member is first used, so _licenseManager is
/// already set when the public methods dereference it with !.
/// </summary>
public class LicenseHelper
{
    private static ILicenseManager? _licenseManager;
    /// <summary>
    /// Cleared when the manager is built; set only when an activation returns a non-empty session
    /// token.
    /// </summary>
    private static string? _lastSessionToken;

    /// <summary>
    /// Also read by MaskKey: when true, every group of the displayed key is masked.
    /// </summary>
    public static bool IsLicenseActivationHidden { get; private set; }

    public static bool BarcodeActiveLicenceStatus { get; private set; } = false;
    public static bool OcrActiveLicenceStatus { get; private set; } = false;
    public static bool WatermarkActiveLicenceStatus { get; private set; } = false;
    public static bool ThirdPartyScannerActiveLicenceStatus { get; private set; } = false;

    private static readonly IMachineCodeProvider _machineCodeProvider;

    static LicenseHelper()
    {
        // The provider must exist before InitializeLicenseManager, which passes it to the
        // LicenseManager. A PlatformNotSupportedException from either factory fails the static
        // constructor, so every later use of the class throws TypeInitializationException.
        _licenceKey = string.Empty;
        _machineCodeProvider = CreateMachineCodeProvider();
        InitializeLicenseManager();

        // Resolve the machine code in the background so no caller can ever block on it.
        _ = Task.Run(LoadMachineCode);
    }

    /// <summary>
    /// Applies the locally stored license; an expired or missing one clears the licensed state.
    /// </summary>
    public static void IsLicenseValid()
    {
        // A null result means no license is stored, and the else branch then clears all state.
        var info = _licenseManager!.GetLocalLicense();

        if (info is not null && !IsExpired(info))
        {
            _licenceKey = info.LicenseKey;
            ApplyActiveLicense(info);
        }
        else
        {
            // The key of an expired license is kept so DeactivateLicence can still name it
            // explicitly.
            if (info is not null)
                _licenceKey = info.LicenseKey;

            ClearLicenseState();
        }
    }

    /// <summary>
    /// Re-check an expired local license with the server. Never throws -
    /// an unreachable server leaves the restricted state in place.
    /// </summary>
    public static async Task RevalidateAsync()
    {
        var local = _licenseManager!.GetLocalLicense();
        // With no stored license, or one that has not expired, this returns without touching the
        // current state.
        if (local is null || !IsExpired(local))
            return;

        LicenseInfo? result;
        try
        {
            result = await _licenseManager.ValidateAsync(local.LicenseKey);
        }
        catch
        {
            // server unreachable - keep the restricted state
            result = null;
        }

        // A null result (server error) and a result that is not valid are handled the same way:
        // everything is cleared.
        if (result is not null && result.IsValid)
            ApplyActiveLicense(result);
        else
            ClearLicenseState();
    }

    /// <summary>
    /// True when the license validity window has passed.
    /// </summary>
    private static bool IsExpired(LicenseInfo info)
    {
        // A null ExpiresAt never expires. A date earlier than the current local time counts as
        // expired.
        return info.ExpiresAt is { } expiry && expiry < DateTime.Now;
    }

    private static void ApplyActiveLicense(LicenseInfo info)
    {
        var features = info.Features;

        // When Features is null, the four flags keep whatever values they already had.
        if (features is not null)
        {
            // Matching is exact and case-sensitive, so a feature of "barcode" would not set this
            // flag.
            BarcodeActiveLicenceStatus = features.Any(f => f.Equals("BARCODE"));
            OcrActiveLicenceStatus = features.Any(f => f.Equals("OCR"));
            WatermarkActiveLicenceStatus = features.Any(f => f.Equals("NO_WATERMARK"));
            ThirdPartyScannerActiveLicenceStatus = features.Any(f => f.Equals("THIRD_PARTY"));
        }

        // This must be set before MaskKey below, which reads it to decide how much of the key to
        // mask.
        IsLicenseActivationHidden = info.IsHidden;
        IsLicenseActivated = true;

        LicenceDisplay = MaskKey(info.LicenseKey);
    }

    private static void ClearLicenseState()
    {
        IsLicenseActivated = false;
        IsLicenseActivationHidden = false;
        BarcodeActiveLicenceStatus = false;
        OcrActiveLicenceStatus = false;
        WatermarkActiveLicenceStatus = false;
        ThirdPartyScannerActiveLicenceStatus = false;
        LicenceDisplay = string.Empty;
    }

    public static string MaskKey(string key)
    {
        // Null, empty and whitespace keys are returned unchanged.
        if (string.IsNullOrWhiteSpace(key))
            return key;

        var parts = key.Split('-');

        // For example, AAAA-BBBB-CCCC-DDDD-EEEE becomes XXXX-XXXX-XXXX-XXXX-EEEE, or all X groups
        // when hidden. A key with any other number of groups is returned unmasked.
        if (parts.Length == 5)
        {
            // last group remains
            return IsLicenseActivationHidden ? "XXXX-XXXX-XXXX-XXXX-XXXX" : $"XXXX-XXXX-XXXX-XXXX-{parts[4]}";
        }

        return key;
    }

    public static async Task<bool> ActivateLicense(string licenseKey)
    {
        // Ensure only one license is active: deactivate any previous license first
        await DeactivateLicence();

        // Runs even if the deactivation above failed, because its result is not checked.
        var result = await _licenseManager!.ActivateAsync(licenseKey);

        if (result.Success)
        {
            // A successful call whose license is not valid clears the flags but leaves _licenceKey
            // and LicenceDisplay as they are.
            if (result.License?.IsValid ?? false)
            {
                if (result.License?.Features != null)
                {
                    var features = result.License?.Features;

                    BarcodeActiveLicenceStatus = features!.Any(f => f.Equals("BARCODE"));
                    OcrActiveLicenceStatus = features!.Any(f => f.Equals("OCR"));
                    WatermarkActiveLicenceStatus = features!.Any(f => f.Equals("NO_WATERMARK"));
                    ThirdPartyScannerActiveLicenceStatus = features!.Any(f => f.Equals("THIRD_PARTY"));
                    
                }
                    

                IsLicenseActivated = true;
                // Set before MaskKey on the display line, for the same reason as in
                // ApplyActiveLicense.
                IsLicenseActivationHidden = result.License!.IsHidden;
                _licenceKey = licenseKey;

                if (!string.IsNullOrEmpty(result.SessionToken))
                {
                    _lastSessionToken = result.SessionToken;
                }
                
                LicenceDisplay = MaskKey(licenseKey);
            }
            else
            {
                IsLicenseActivated = false;
                IsLicenseActivationHidden = false;
                BarcodeActiveLicenceStatus = false;
                OcrActiveLicenceStatus = false;
                WatermarkActiveLicenceStatus = false;
                ThirdPartyScannerActiveLicenceStatus = false;
            }
        }
        else
        {
            IsLicenseActivated = false;
            IsLicenseActivationHidden = false;
            BarcodeActiveLicenceStatus = false;
            OcrActiveLicenceStatus = false;
            WatermarkActiveLicenceStatus = false;
            ThirdPartyScannerActiveLicenceStatus = false;
        }


        // Reports the server call's success, so true can come back while IsLicenseActivated is
        // false because the license was not valid.
        return result.Success;
    }

    private static List<StripePriceInfo> _availablePrices = new List<StripePriceInfo>();
    private static string _licenceKey;
    public static string LicenceDisplay { get; private set; }
    public static bool IsLicenseActivated { get; private set; }
    private static string _appId = "RALDANO";
    /// <summary>
    /// Filled in by LoadMachineCode on a thread-pool task. It keeps its initial value until then,
    /// or for good if the lookup throws.
    /// </summary>
    private static string MachineCode = "";

    private static IMachineCodeProvider CreateMachineCodeProvider()
    {
        // Linux uses the same provider type as macOS; CreateStorage makes the same split.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            return new MacOsMachineCodeProvider();
        if (OperatingSystem.IsWindows())
            return new WindowsMachineCodeProvider();
        throw new PlatformNotSupportedException($"No machine code provider for {RuntimeInformation.OSDescription}");
    }

    private static ILicenseStorage CreateStorage(LicenseManagerOptions options)
    {
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            return new MacOsLicenseStorage(options);
        if (OperatingSystem.IsWindows())
            return new WindowsLicenseStorage(options);
        throw new PlatformNotSupportedException($"No license storage for {RuntimeInformation.OSDescription}");
    }

    private static void InitializeLicenseManager()
    {
        // An environment variable, when set, overrides the built-in server address. Stored
        // licenses live under the local application data folder.
        var options = new LicenseManagerOptions
        {
            ServerBaseUrl = Environment.GetEnvironmentVariable("RALDANO_LICENSING_URL") ?? "https://licensing.vendor.example",
            AppId = _appId,
            LocalStoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScanWebConnect"),
            ApiKey = "<API_KEY>",
            HmacKey = "<HMAC_KEY>",
            OfflineUnlockKey = ""
        };

        // The trailing slash on BaseAddress makes relative request paths append to the base path
        // instead of replacing its last segment. The 10-second timeout limits every server call.
        var httpClient = new HttpClient()
        {
            BaseAddress = new Uri(options.ServerBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };

        // The header is added only when the key is non-empty.
        if (!string.IsNullOrEmpty(options.ApiKey))
            httpClient.DefaultRequestHeaders.Add("X-Api-Key", options.ApiKey);

        var apiClient = new LicenseApiClient(httpClient);
        var storage = CreateStorage(options);

        // No customer auth provider is passed, so the manager runs without customer sign-in.
        _licenseManager = new LicenseManager(apiClient, _machineCodeProvider, storage, options, (ICustomerAuthProvider?)null);
        _lastSessionToken = null;
    }


    private static void LoadMachineCode()
    {
        try
        {
            // Failures are swallowed, and nothing awaits this task, so no caller ever sees an
            // exception from it.
            MachineCode = _machineCodeProvider.GetMachineCode();
        }
        catch (Exception)
        {
        }
    }

    // ---------- Deactivate ----------
    public static async Task<bool> DeactivateLicence()
    {
        try
        {
            // With no known key, the parameterless overload is used and the manager chooses what
            // to deactivate.
            var result = string.IsNullOrEmpty(_licenceKey)
                ? await _licenseManager!.DeactivateAsync()
                : await _licenseManager!.DeactivateAsync(_licenceKey!);

            // State is cleared only on success. _licenceKey itself is never reset here.
            IsLicenseActivated = !result.Success;

            if (!IsLicenseActivated)
            {
                IsLicenseActivationHidden = false;
                BarcodeActiveLicenceStatus = false;
                OcrActiveLicenceStatus = false;
                WatermarkActiveLicenceStatus = false;
                ThirdPartyScannerActiveLicenceStatus = false;
                LicenceDisplay = string.Empty;
            }

            return result.Success;
        }
        catch (Exception)
        {
            // Any exception reports failure and leaves every flag unchanged.
            return false;
        }
    }

}
