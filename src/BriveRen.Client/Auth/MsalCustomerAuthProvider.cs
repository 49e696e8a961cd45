/*
 * Signs a customer in through an MSAL public client and returns ID tokens. The constructor checks
 * the client id and authority, chooses a redirect URI, and builds one client that every member
 * then shares together with its account cache. Interactive sign-in goes through either a custom
 * web UI or the system browser. Silent acquisition tries the first cached account and returns null
 * rather than throwing when a prompt would be needed. Sign-out removes every cached account.
 */
using BriveRen.Client.Models;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;

namespace BriveRen.Client.Auth;

/// <summary>
/// MSAL-based customer authentication provider for Azure AD B2C.
/// </summary>
public class MsalCustomerAuthProvider : ICustomerAuthProvider
{
    private readonly IPublicClientApplication _msalClient;
    private readonly string[] _scopes;
    private readonly string? _authSuccessHtml;
    private readonly string? _authErrorHtml;
    private readonly ICustomWebUi? _customWebUi;

    public MsalCustomerAuthProvider(LicenseManagerOptions options)
    {
        if (string.IsNullOrEmpty(options.B2CClientId))
            throw new ArgumentException("B2CClientId is required.", nameof(options));
        if (string.IsNullOrEmpty(options.B2CAuthority))
            throw new ArgumentException("B2CAuthority is required.", nameof(options));

        // A null scope list becomes an empty array, so the MSAL calls below always receive a
        // non-null array.
        _scopes = options.B2CScopes ?? Array.Empty<string>();
        _authSuccessHtml = options.AuthSuccessHtml;
        _authErrorHtml = options.AuthErrorHtml;
        _customWebUi = options.CustomWebUi;

        var redirectUri = options.B2CRedirectUri;
        if (string.IsNullOrEmpty(redirectUri))
        {
            redirectUri = _customWebUi != null ? $"msal{options.B2CClientId}://auth" : "http://localhost";
        }

        _msalClient = PublicClientApplicationBuilder
            .Create(options.B2CClientId)
            .WithAuthority(options.B2CAuthority)
            .WithRedirectUri(redirectUri)
            .Build();
    }

    public async Task<string> AcquireTokenInteractiveAsync(CancellationToken cancellationToken = default)
    {
        // Turning off the embedded web view sends sign-in to the system browser unless a custom
        // web UI is attached below.
        var builder = _msalClient.AcquireTokenInteractive(_scopes)
            .WithUseEmbeddedWebView(false);

        if (_customWebUi != null)
        {
            // response_mode=query asks the authority to return the authorization result in the
            // redirect's query string.
            builder = builder.WithCustomWebUi(_customWebUi)
                             .WithExtraQueryParameters("response_mode=query");
        }
        else if (!string.IsNullOrEmpty(_authSuccessHtml) || !string.IsNullOrEmpty(_authErrorHtml))
        {
            var webViewOptions = new SystemWebViewOptions();
            // Only the pages that were supplied are set; the other page keeps MSAL's default.
            if (!string.IsNullOrEmpty(_authSuccessHtml))
                webViewOptions.HtmlMessageSuccess = _authSuccessHtml;
            if (!string.IsNullOrEmpty(_authErrorHtml))
                webViewOptions.HtmlMessageError = _authErrorHtml;

            builder = builder.WithSystemWebViewOptions(webViewOptions);
        }

        var result = await builder.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        // The caller receives the ID token, not an access token.
        return result.IdToken;
    }

    public async Task<string?> AcquireTokenSilentAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _msalClient.GetAccountsAsync();
        // Only the first cached account is tried; any other accounts are ignored.
        var account = accounts.FirstOrDefault();
        if (account == null)
            return null;

        try
        {
            var result = await _msalClient.AcquireTokenSilent(_scopes, account)
                .ExecuteAsync(cancellationToken);
            return result.IdToken;
        }
        catch (MsalUiRequiredException)
        {
            // Cached tokens cannot be renewed without a prompt, so null tells the caller to fall
            // back to interactive sign-in. Other exceptions propagate.
            return null;
        }
    }

    public async Task SignOutAsync()
    {
        var accounts = await _msalClient.GetAccountsAsync();
        // Accounts are removed one at a time, so IsSignedIn reports false once the loop finishes.
        foreach (var account in accounts)
            await _msalClient.RemoveAsync(account);
    }

    public bool IsSignedIn
    {
        get
        {
            // Blocks the calling thread on the asynchronous account lookup.
            var accounts = _msalClient.GetAccountsAsync().GetAwaiter().GetResult();
            return accounts.Any();
        }
    }

    public string? CurrentUserEmail
    {
        get
        {
            var accounts = _msalClient.GetAccountsAsync().GetAwaiter().GetResult();
            var account = accounts.FirstOrDefault();
            // Reports the first cached account's user name, or null when no account is cached.
            return account?.Username;
        }
    }
}
