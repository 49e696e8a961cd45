/*
 * Sends activation, validation and deactivation requests for this machine, then brings local
 * storage in line with the answer. Each request is built from the given key and a fresh
 * GetMachineCode call; activation and validation also carry the options' AppId. A successful
 * activation with a valid licence is saved, any valid validation is saved, and a successful
 * deactivation deletes the file. The parameterless DeactivateAsync depends on an earlier save,
 * because it reads the key back from storage.
 */
using BriveRen.Client.Auth;
using BriveRen.Client.Http;
using BriveRen.Client.MachineCode;
using BriveRen.Client.Models;
using BriveRen.Client.Storage;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

/// <summary>
/// Talks to the licensing server for this machine and keeps the licence it grants in local
/// storage: only what the server accepts is stored, and a deactivated licence is removed.
/// </summary>
public class LicenseManager : ILicenseManager
{
    private readonly ILicenseApiClient _apiClient;
    private readonly IMachineCodeProvider _machineCodeProvider;
    private readonly ILicenseStorage _storage;
    private readonly LicenseManagerOptions _options;

    public LicenseManager(
        ILicenseApiClient apiClient,
        IMachineCodeProvider machineCodeProvider,
        ILicenseStorage storage,
        LicenseManagerOptions options,
        ICustomerAuthProvider? authProvider = null)
    {
        _apiClient = apiClient;
        _machineCodeProvider = machineCodeProvider;
        _storage = storage;
        _options = options;
    }

    public async Task<ActivationResponse> ActivateAsync(string licenseKey)
    {
        var response = await _apiClient.ActivateAsync(new ActivationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = _machineCodeProvider.GetMachineCode(),
            AppId = _options.AppId
        });

        // The pattern needs a non-null License whose IsValid is true. A success carrying no
        // licence, or one marked invalid, still returns the response but stores nothing.
        if (response.Success && response.License is { IsValid: true } license)
            _storage.Save(license);

        return response;
    }

    public async Task<LicenseInfo> ValidateAsync(string licenseKey)
    {
        var response = await _apiClient.ValidateAsync(new ValidationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = _machineCodeProvider.GetMachineCode(),
            AppId = _options.AppId
        });

        // An invalid answer returns only the key with IsValid false, ignores response.License, and
        // leaves any licence saved earlier in place.
        if (!response.IsValid)
            return new LicenseInfo { LicenseKey = licenseKey, IsValid = false };

        // When the server sends no licence object, a bare one holding just the key is saved.
        // IsValid is forced to true either way, so the stored copy always reads as valid.
        var license = response.License ?? new LicenseInfo { LicenseKey = licenseKey };
        license.IsValid = true;
        _storage.Save(license);
        return license;
    }

    public async Task<ActivationResponse> DeactivateAsync(string licenseKey)
    {
        var response = await _apiClient.DeactivateAsync(new DeactivationRequest
        {
            LicenseKey = licenseKey,
            MachineCode = _machineCodeProvider.GetMachineCode()
        });

        // On failure the stored licence is kept, so the machine still holds it locally.
        if (response.Success)
            _storage.Delete();

        return response;
    }

    public Task<ActivationResponse> DeactivateAsync()
    {
        // Load also returns null for a file that fails its signature check or cannot be read, so a
        // tampered file ends here without any server call.
        var local = _storage.Load();
        if (local is null)
            return Task.FromResult(new ActivationResponse { Success = false, Message = "No licence is stored on this machine." });

        // Goes through the keyed overload, so a successful answer also deletes the stored file.
        return DeactivateAsync(local.LicenseKey);
    }

    public LicenseInfo? GetLocalLicense() => _storage.Load();
}
