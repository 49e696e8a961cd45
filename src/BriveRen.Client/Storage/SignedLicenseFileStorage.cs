/*
 * Persists one licence per storage folder. Save serializes the licence to JSON, signs that exact
 * string with HMAC-SHA256, and writes a second JSON object holding the payload string and its
 * Base64 signature. Load recomputes the HMAC over the stored payload and compares it in fixed time
 * before deserializing. Any failure, such as a missing file, bad JSON, bad Base64 or a mismatch,
 * loads as null rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriveRen.Client.Models;

namespace BriveRen.Client.Storage;

/// <summary>
/// The licence as JSON in a file under options.LocalStoragePath, signed with HMAC-SHA256 under
/// options.HmacKey. A file whose signature does not match loads as no licence.
/// </summary>
public abstract class SignedLicenseFileStorage : ILicenseStorage
{
    private const string FileName = "license.json";
    private readonly string _path;
    private readonly byte[] _hmacKey;

    protected SignedLicenseFileStorage(LicenseManagerOptions options)
    {
        _path = Path.Combine(options.LocalStoragePath, FileName);
        // The key is the UTF-8 bytes of HmacKey. Changing HmacKey makes every file written under
        // the old key load as null.
        _hmacKey = Encoding.UTF8.GetBytes(options.HmacKey);
    }

    public LicenseInfo? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            var file = JsonSerializer.Deserialize<SignedLicense>(File.ReadAllText(_path));
            // FixedTimeEquals returns false when the lengths differ. FromBase64String throws on
            // malformed text, and the catch below turns that into null.
            if (file is null || !CryptographicOperations.FixedTimeEquals(Sign(file.Payload), Convert.FromBase64String(file.Signature)))
                return null;

            // The payload string that was signed is parsed directly, so the signature covers
            // exactly the bytes deserialized.
            return JsonSerializer.Deserialize<LicenseInfo>(file.Payload);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(LicenseInfo license)
    {
        // Creates LocalStoragePath when it is missing. The file itself is overwritten on every
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var payload = JsonSerializer.Serialize(license);
        File.WriteAllText(_path, JsonSerializer.Serialize(new SignedLicense(payload, Convert.ToBase64String(Sign(payload)))));
    }

    public void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }

    /// <summary>
    /// Signing and checking both go through this method, so the same key and UTF-8 encoding apply
    /// to both.
    /// </summary>
    private byte[] Sign(string payload) => HMACSHA256.HashData(_hmacKey, Encoding.UTF8.GetBytes(payload));

    private sealed record SignedLicense(string Payload, string Signature);
}
