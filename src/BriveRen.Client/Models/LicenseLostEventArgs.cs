/*
 * Arguments of the heartbeat service's LicenseLost event: the licence key and why it was lost.
 */
namespace BriveRen.Client.Models;

public class LicenseLostEventArgs : EventArgs
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
