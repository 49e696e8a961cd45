using BriveRen.Client.Models;

namespace BriveRen.Client.Storage;

/// <summary>The signed licence file, readable and writable by its owner only.</summary>
public class MacOsLicenseStorage : SignedLicenseFileStorage
{
    public MacOsLicenseStorage(LicenseManagerOptions options) : base(options)
    {
    }

    protected override void Protect(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
