using BriveRen.Client.Models;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client;

/// <summary>Activates, validates and deactivates this machine's licence, and keeps it locally.</summary>
public interface ILicenseManager
{
    Task<ActivationResponse> ActivateAsync(string licenseKey);
    Task<LicenseInfo> ValidateAsync(string licenseKey);
    Task<ActivationResponse> DeactivateAsync(string licenseKey);
    /// <summary>Deactivates the locally stored licence.</summary>
    Task<ActivationResponse> DeactivateAsync();
    LicenseInfo? GetLocalLicense();
}
