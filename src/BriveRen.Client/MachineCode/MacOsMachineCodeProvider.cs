/*
 * Derives the machine code on macOS by running ioreg for the IOPlatformExpertDevice entry and
 * reading all of its output. The regex then picks the quoted IOPlatformUUID value from that
 * output. The result is the SHA-256 of the value's UTF-8 bytes as 64 uppercase hex characters.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BriveRen.Client.MachineCode;

/// <summary>The SHA-256, in hex, of the IOPlatformUUID that <c>ioreg</c> reports.</summary>
public partial class MacOsMachineCodeProvider : IMachineCodeProvider
{
    public string GetMachineCode()
    {
        var startInfo = new ProcessStartInfo("ioreg")
        {
            ArgumentList = { "-rd1", "-c", "IOPlatformExpertDevice" },
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not run ioreg.");
        // Standard output is read to the end before WaitForExit, so a full pipe cannot hold the
        // tool up while this waits.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        var match = PlatformUuid().Match(output);
        if (!match.Success)
            throw new InvalidOperationException("ioreg reported no IOPlatformUUID.");

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(match.Groups[1].Value)));
    }

    /// <summary>
    /// Captures the text between quotes after "IOPlatformUUID" =, allowing spaces around the equals
    /// sign.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex PlatformUuid();
}
