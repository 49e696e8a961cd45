/*
 * Defines the JSON shapes exchanged with the licensing server. Requests identify the licence by
 * key, plus the machine code or a session token. Most responses pair a Success flag with an
 * optional Message; validation uses IsValid instead. Activation and validation may carry a
 * LicenseInfo, which is the type LicenseManager saves locally. Several classes have no properties
 * and serialize as an empty object.
 */
using BriveRen.Client.Models;

namespace BriveRen.Shared.DTOs;

// Requests and responses of the licensing server's endpoints, as LicenseApiClient sends and reads them.

public class ActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
}

/// <summary>
/// Same fields as ActivationRequest; LicenseManager fills both the same way.
/// </summary>
public class ValidationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
}

/// <summary>
/// Has no AppId, so deactivation is identified by key and machine code alone.
/// </summary>
public class DeactivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
}

/// <summary>
/// The session token comes from ActivationResponse.SessionToken; the example passes it to the
/// heartbeat's Start.
/// </summary>
public class HeartbeatRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string MachineCode { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
}

/// <summary>
/// Names the session by key and token only, with no machine code.
/// </summary>
public class ReleaseRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
}

public class SerialActivationRequest { }

public class PortalLinkRequest { }

public class ZohoCheckoutRequest { }

public class AutoActivateRequest { }

public class AuthenticatedCheckoutRequest { }

/// <summary>
/// SessionToken may be null; the example then starts the heartbeat with a placeholder token.
/// </summary>
public class ActivationResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public LicenseInfo? License { get; set; }
    public string? SessionToken { get; set; }
}

/// <summary>
/// LicenseManager checks IsValid here, not a Success flag; an invalid answer is never stored.
/// </summary>
public class ValidationResponse
{
    public bool IsValid { get; set; }
    public string? Message { get; set; }
    public LicenseInfo? License { get; set; }
}

public class HeartbeatResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class LicenseInfoResponse { }

public class CustomerLicensesResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class PriceListResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class StripePriceInfo { }

/// <summary>
/// Unlike the other responses, this one has no Success flag, only a Message.
/// </summary>
public class CheckoutResultResponse
{
    public string? Message { get; set; }
}

public class CheckoutResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class PortalLinkResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class PortalResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class ZohoPlanListResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Answers CheckSubscriptionProviderAsync for an email; Provider stays null when the server names
/// none.
/// </summary>
public class SubscriptionLookupResponse
{
    public bool Success { get; set; }
    public string? Provider { get; set; }
    public string? Message { get; set; }
}
