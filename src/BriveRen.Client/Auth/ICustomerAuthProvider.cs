namespace BriveRen.Client.Auth;

/// <summary>Signs the customer in and hands out their token for the authenticated endpoints.</summary>
public interface ICustomerAuthProvider
{
    Task<string> AcquireTokenInteractiveAsync(CancellationToken cancellationToken = default);
    Task<string?> AcquireTokenSilentAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync();
    bool IsSignedIn { get; }
    string? CurrentUserEmail { get; }
}
