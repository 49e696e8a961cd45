using BriveRen.Client.Models;

namespace BriveRen.Client.Storage;

/// <summary>The signed licence file, under the user's own profile.</summary>
public class WindowsLicenseStorage : SignedLicenseFileStorage
{
    public WindowsLicenseStorage(LicenseManagerOptions options) : base(options)
    {
    }
}
