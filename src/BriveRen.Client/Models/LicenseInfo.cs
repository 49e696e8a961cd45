/*
 * The licence as the server returns it and as SignedLicenseFileStorage saves it as JSON.
 */
namespace BriveRen.Client.Models;

public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;
    /// <summary>Null means the licence never expires.</summary>
    public DateTime? ExpiresAt { get; set; }
    public List<string>? Features { get; set; }
    public bool IsHidden { get; set; }
    public bool IsValid { get; set; }
}
