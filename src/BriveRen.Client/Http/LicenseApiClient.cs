/*
 * Wraps the licensing and checkout server's HTTP endpoints in typed async calls. Each method sends
 * a GET or POST on the injected HttpClient, then passes the response to ReadResultAsync. That
 * helper turns a non-success status, a null JSON body or a read failure into a failed result built
 * by the caller's lambda, so server-side errors come back as objects rather than exceptions.
 * Exceptions thrown while sending, before any response exists, are not caught here and reach the
 * caller. GetInfoAsync differs from the rest by returning null on any failure, and the v2 methods
 * attach a bearer token to each individual request.
 */
using System.Net.Http.Json;
using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Http;

public class LicenseApiClient : ILicenseApiClient
{
    /// <summary>
    /// Shared client for every call; the relative paths below only resolve if its BaseAddress
    /// points at the server.
    /// </summary>
    private readonly HttpClient _httpClient;

    public LicenseApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// The onError callback receives a message and must build a T that marks failure, for example
    /// by setting Success = false. A 404 Not Found with body "no key" becomes "Server returned 404
    /// Not Found. no key".
    /// </summary>
    private static async Task<T> ReadResultAsync<T>(HttpResponseMessage response, Func<string, T> onError)
    {
        if (!response.IsSuccessStatusCode)
        {
            var body = await SafeReadBodyAsync(response);
            // The leading space sits inside detail so an empty body leaves no trailing space after
            // the period.
            var detail = string.IsNullOrWhiteSpace(body) ? string.Empty : $" {body}";
            return onError($"Server returned {(int)response.StatusCode} {response.ReasonPhrase}.{detail}");
        }

        try
        {
            // ReadFromJsonAsync returns null when the body is the JSON literal null, and the ??
            // routes that case to onError instead of returning null.
            return await response.Content.ReadFromJsonAsync<T>() ?? onError("Failed to deserialize response.");
        }
        catch (Exception ex)
        {
            // Catches malformed JSON, wrong content types and stream errors alike, so a 2xx
            // response never throws out of this method.
            return onError($"Failed to read response: {ex.Message}");
        }
    }

    /// <summary>
    /// Never throws; any read error yields an empty string, so building an error message cannot
    /// itself fail.
    /// </summary>
    private static async Task<string> SafeReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
                return string.Empty;
            // Avoid dumping huge HTML error pages into UI messages.
            body = body.Trim();
            // A 1200-character page is trimmed and cut to its first 500 characters plus "…", 501
            // characters in all; bodies of 500 characters or fewer pass through unchanged.
            return body.Length > 500 ? body.Substring(0, 500) + "…" : body;
        }
        catch
        {
            return string.Empty;
        }
    }

    public async Task<ActivationResponse> ActivateAsync(ActivationRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/activate", request);
        // Activation and deactivation share ActivationResponse, so all three failure lambdas set
        // Success = false.
        return await ReadResultAsync(response, msg => new ActivationResponse { Success = false, Message = msg });
    }

    public async Task<ActivationResponse> ActivateBySerialAsync(SerialActivationRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/activate-serial", request);
        return await ReadResultAsync(response, msg => new ActivationResponse { Success = false, Message = msg });
    }

    public async Task<ActivationResponse> DeactivateAsync(DeactivationRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/deactivate", request);
        return await ReadResultAsync(response, msg => new ActivationResponse { Success = false, Message = msg });
    }

    public async Task<ValidationResponse> ValidateAsync(ValidationRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/validate", request);
        // Validation failures are signalled through IsValid rather than a Success flag.
        return await ReadResultAsync(response, msg => new ValidationResponse { IsValid = false, Message = msg });
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/heartbeat", request);
        return await ReadResultAsync(response, msg => new HeartbeatResponse { Success = false, Message = msg });
    }

    public async Task<HeartbeatResponse> ReleaseAsync(ReleaseRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/license/release", request);
        // Release reuses the heartbeat response type for both success and failure.
        return await ReadResultAsync(response, msg => new HeartbeatResponse { Success = false, Message = msg });
    }

    public async Task<LicenseInfoResponse?> GetInfoAsync(string licenseKey)
    {
        // EscapeDataString keeps characters such as & or = in the key from splitting the query
        // string; a null key makes it throw ArgumentNullException before any request is sent.
        var response = await _httpClient.GetAsync($"api/license/info?licenseKey={Uri.EscapeDataString(licenseKey)}");
        // Status code, reason and body are dropped here, so null stands for every kind of failure
        // and callers cannot tell them apart.
        if (!response.IsSuccessStatusCode) return null;
        // Any deserialization exception also collapses to null, matching the non-success path.
        try { return await response.Content.ReadFromJsonAsync<LicenseInfoResponse>(); }
        catch { return null; }
    }

    public async Task<CustomerLicensesResponse> GetCustomerLicensesAsync(string email)
    {
        var response = await _httpClient.GetAsync($"api/license/customer-licenses?email={Uri.EscapeDataString(email)}");
        return await ReadResultAsync(response, msg => new CustomerLicensesResponse { Success = false, Message = msg });
    }

    public async Task<PriceListResponse> GetPricesAsync(string productCode)
    {
        var response = await _httpClient.GetAsync($"api/checkout/prices?productCode={Uri.EscapeDataString(productCode)}");
        return await ReadResultAsync(response, msg => new PriceListResponse { Success = false, Message = msg });
    }

    public async Task<CheckoutResultResponse> GetCheckoutResultAsync(string sessionId)
    {
        var response = await _httpClient.GetAsync($"api/checkout/result?sessionId={Uri.EscapeDataString(sessionId)}");
        // The failed CheckoutResultResponse carries only Message; this method sets no flag on it.
        return await ReadResultAsync(response, msg => new CheckoutResultResponse { Message = msg });
    }

    public async Task<PortalLinkResponse> RequestPortalLinkAsync(PortalLinkRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/checkout/request-portal-link", request);
        return await ReadResultAsync(response, msg => new PortalLinkResponse { Success = false, Message = msg });
    }

    public async Task<ZohoPlanListResponse> GetZohoPlansAsync(string productCode)
    {
        var response = await _httpClient.GetAsync($"api/checkout/zoho/plans?productCode={Uri.EscapeDataString(productCode)}");
        return await ReadResultAsync(response, msg => new ZohoPlanListResponse { Success = false, Message = msg });
    }

    public async Task<CheckoutResponse> CreateZohoCheckoutSessionAsync(ZohoCheckoutRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/checkout/zoho/create-session", request);
        return await ReadResultAsync(response, msg => new CheckoutResponse { Success = false, Message = msg });
    }

    public async Task<CheckoutResultResponse> GetZohoCheckoutResultAsync(string hostedPageId)
    {
        var response = await _httpClient.GetAsync($"api/checkout/zoho/result?hostedPageId={Uri.EscapeDataString(hostedPageId)}");
        // Fails the same way as GetCheckoutResultAsync, setting only Message.
        return await ReadResultAsync(response, msg => new CheckoutResultResponse { Message = msg });
    }

    public async Task<PortalLinkResponse> RequestZohoPortalLinkAsync(PortalLinkRequest request)
    {
        var response = await _httpClient.PostAsJsonAsync("api/checkout/zoho/request-portal-link", request);
        return await ReadResultAsync(response, msg => new PortalLinkResponse { Success = false, Message = msg });
    }

    public async Task<SubscriptionLookupResponse> CheckSubscriptionProviderAsync(string email)
    {
        var response = await _httpClient.GetAsync($"api/checkout/subscription-lookup?email={Uri.EscapeDataString(email)}");
        // On failure Provider is set to "none", so callers reading Provider always get a value.
        return await ReadResultAsync(response, msg => new SubscriptionLookupResponse { Success = false, Provider = "none", Message = msg });
    }

    // ── Authenticated customer endpoints (v2) ────────────────────────────────

    public async Task<CustomerLicensesResponse> GetMyLicensesAsync(string accessToken)
    {
        // A per-request message keeps the bearer token off the shared client's default headers,
        // where it would be sent with every other call; using disposes the message once the call
        // completes.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v2/customer/licenses");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new CustomerLicensesResponse { Success = false, Message = msg });
    }

    public async Task<ActivationResponse> AutoActivateAsync(AutoActivateRequest autoRequest, string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/customer/auto-activate");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // JsonContent.Create sets the body explicitly because SendAsync has no
        // PostAsJsonAsync-style shortcut.
        request.Content = JsonContent.Create(autoRequest);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new ActivationResponse { Success = false, Message = msg });
    }

    public async Task<CheckoutResponse> CreateCheckoutAuthenticatedAsync(AuthenticatedCheckoutRequest checkoutRequest, string accessToken)
    {
        // Same pattern as AutoActivateAsync, with the token sent only on this request.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/customer/create-checkout");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(checkoutRequest);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new CheckoutResponse { Success = false, Message = msg });
    }

    public async Task<PortalResponse> GetMyPortalSessionAsync(string accessToken)
    {
        // A POST with no body; the server identifies the customer from the token alone.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/customer/portal");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new PortalResponse { Success = false, Message = msg });
    }

    public async Task<PortalLinkResponse> RequestMyPortalLinkAsync(string accessToken)
    {
        // No content is set, so the access token is the only input this call sends.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/customer/request-portal-link");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new PortalLinkResponse { Success = false, Message = msg });
    }

    public async Task<PortalLinkResponse> RequestMyZohoPortalLinkAsync(string accessToken)
    {
        // The Zoho variant differs from RequestMyPortalLinkAsync only in its path and fails the
        // same way.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/customer/request-zoho-portal-link");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _httpClient.SendAsync(request);
        return await ReadResultAsync(response, msg => new PortalLinkResponse { Success = false, Message = msg });
    }
}
