using BriveRen.Client.Models;

namespace BriveRen.Client.Storage;

/// <summary>The licence kept on this machine.</summary>
public interface ILicenseStorage
{
    /// <summary>The stored licence, or null when there is none or it cannot be trusted.</summary>
    LicenseInfo? Load();
    void Save(LicenseInfo license);
    void Delete();
}
