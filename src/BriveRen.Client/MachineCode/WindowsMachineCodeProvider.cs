/*
 * Reads MachineGuid from HKLM\SOFTWARE\Microsoft\Cryptography and returns its SHA-256 as 64
 * uppercase hex characters, in the same form as the macOS code.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BriveRen.Client.MachineCode;

/// <summary>The SHA-256, in hex, of the registry's MachineGuid.</summary>
[SupportedOSPlatform("windows")]
public class WindowsMachineCodeProvider : IMachineCodeProvider
{
    public string GetMachineCode()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key, or a value that is not a string, throws.
        var machineGuid = key?.GetValue("MachineGuid") as string
            ?? throw new InvalidOperationException("The registry holds no MachineGuid.");

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid)));
    }
}
