using BriveRen.Client.Models;

namespace BriveRen.Client.Storage;

/// <summary>The signed licence file on macOS.</summary>
public class MacOsLicenseStorage : SignedLicenseFileStorage
{
    public MacOsLicenseStorage(LicenseManagerOptions options) : base(options)
    {
    }
}
