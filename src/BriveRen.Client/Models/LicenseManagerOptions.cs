using Microsoft.Identity.Client.Extensibility;

namespace BriveRen.Client.Models;

/// <summary>How the client reaches the licensing server, where it keeps the licence, and the B2C sign-in.</summary>
public class LicenseManagerOptions
{
    public string ServerBaseUrl { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    /// <summary>The folder that holds the local licence file.</summary>
    public string LocalStoragePath { get; set; } = string.Empty;
    /// <summary>The key the local licence file is signed with.</summary>
    public string HmacKey { get; set; } = string.Empty;
    public string? OfflineUnlockKey { get; set; }

    public string? B2CClientId { get; set; }
    public string? B2CAuthority { get; set; }
    public string[]? B2CScopes { get; set; }
    public string? B2CRedirectUri { get; set; }
    public string? AuthSuccessHtml { get; set; }
    public string? AuthErrorHtml { get; set; }
    public ICustomWebUi? CustomWebUi { get; set; }
}
