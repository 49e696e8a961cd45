/*
 * Declares one method per licensing-server endpoint. Each method takes a request DTO or a single
 * string (a licence key, email, product code, session ID or hosted page ID) and returns the
 * matching response type from BriveRen.Shared.DTOs. LicenseManager calls ActivateAsync,
 * ValidateAsync and DeactivateAsync. The example program also calls GetInfoAsync, GetPricesAsync
 * and GetCustomerLicensesAsync directly, and passes the client to the heartbeat service.
 */
using BriveRen.Shared.DTOs;

namespace BriveRen.Client.Http;

/// <summary>The licensing server's endpoints.</summary>
public interface ILicenseApiClient
{
    Task<ActivationResponse> ActivateAsync(ActivationRequest request);
    Task<ActivationResponse> ActivateBySerialAsync(SerialActivationRequest request);
    Task<ActivationResponse> DeactivateAsync(DeactivationRequest request);
    Task<ValidationResponse> ValidateAsync(ValidationRequest request);
    Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request);
    Task<HeartbeatResponse> ReleaseAsync(ReleaseRequest request);
    /// <summary>
    /// This is the only nullable result here; the example reads null as the server refusing the
    /// key.
    /// </summary>
    Task<LicenseInfoResponse?> GetInfoAsync(string licenseKey);
    Task<CustomerLicensesResponse> GetCustomerLicensesAsync(string email);
    Task<PriceListResponse> GetPricesAsync(string productCode);
    Task<CheckoutResultResponse> GetCheckoutResultAsync(string sessionId);
    Task<PortalLinkResponse> RequestPortalLinkAsync(PortalLinkRequest request);
    Task<ZohoPlanListResponse> GetZohoPlansAsync(string productCode);
    Task<CheckoutResponse> CreateZohoCheckoutSessionAsync(ZohoCheckoutRequest request);
    Task<CheckoutResultResponse> GetZohoCheckoutResultAsync(string hostedPageId);
    Task<PortalLinkResponse> RequestZohoPortalLinkAsync(PortalLinkRequest request);
    Task<SubscriptionLookupResponse> CheckSubscriptionProviderAsync(string email);
    /// <summary>
    /// From here to the end, each method takes the signed-in customer's access token, as
    /// ICustomerAuthProvider hands it out, instead of identifying the customer by key or email.
    /// </summary>
    Task<CustomerLicensesResponse> GetMyLicensesAsync(string accessToken);
    Task<ActivationResponse> AutoActivateAsync(AutoActivateRequest autoRequest, string accessToken);
    Task<CheckoutResponse> CreateCheckoutAuthenticatedAsync(AuthenticatedCheckoutRequest checkoutRequest, string accessToken);
    Task<PortalResponse> GetMyPortalSessionAsync(string accessToken);
    Task<PortalLinkResponse> RequestMyPortalLinkAsync(string accessToken);
    Task<PortalLinkResponse> RequestMyZohoPortalLinkAsync(string accessToken);
}
