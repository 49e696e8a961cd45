namespace RALDANO.ScannerBridge.IDCard;

/// <summary>Reads the AAMVA driver's licence text that a licence's PDF417 barcode holds.</summary>
public static class IDCardReader
{
    private const string Header = "@\n\u001e\r";

    /// <summary>True for a text that begins with the AAMVA header: '@', LF, RS, CR, then "ANSI " or "AAMVA".</summary>
    public static bool IsAamva(string text)
    {
        return text.StartsWith(Header, StringComparison.Ordinal)
            && (text.AsSpan(Header.Length).StartsWith("ANSI ") || text.AsSpan(Header.Length).StartsWith("AAMVA"));
    }

    /// <summary>
    /// The issuer number and AAMVA version from the header, and each known element from its
    /// three-letter ID to the end of its line. Dates stay as the text gives them.
    /// </summary>
    public static DriversLicense ReadPdf417DriversLicenseBarcode(string text)
    {
        // The header is followed by the six-digit issuer number and the two-digit version.
        var afterFileType = Header.Length + 5;
        var lines = text.Split('\n', '\r');

        return new DriversLicense
        {
            IssuerIdentificationNumber = Slice(text, afterFileType, 6),
            AamvaVersion = Slice(text, afterFileType + 6, 2),
            LicenseNumber = Element(lines, "DAQ"),
            FamilyName = Element(lines, "DCS"),
            FirstName = Element(lines, "DAC"),
            MiddleName = Element(lines, "DAD"),
            DateOfBirth = Element(lines, "DBB"),
            ExpirationDate = Element(lines, "DBA"),
            IssueDate = Element(lines, "DBD"),
            Sex = Element(lines, "DBC"),
            EyeColor = Element(lines, "DAY"),
            Height = Element(lines, "DAU"),
            Street = Element(lines, "DAG"),
            City = Element(lines, "DAI"),
            State = Element(lines, "DAJ"),
            PostalCode = Element(lines, "DAK"),
            Country = Element(lines, "DCG"),
        };
    }

    private static string? Slice(string text, int start, int length)
        => text.Length >= start + length ? text.Substring(start, length) : null;

    /// <summary>
    /// An element starts its line, or follows the subfile type ("DL" or "ID") that opens the
    /// subfile on the header's line.
    /// </summary>
    private static string? Element(string[] lines, string id)
    {
        foreach (var line in lines)
        {
            if (line.StartsWith(id, StringComparison.Ordinal))
                return line[id.Length..].Trim();

            foreach (var subfile in new[] { "DL", "ID" })
            {
                var at = line.IndexOf(subfile + id, StringComparison.Ordinal);
                if (at >= 0)
                    return line[(at + subfile.Length + id.Length)..].Trim();
            }
        }

        return null;
    }
}

public sealed class DriversLicense
{
    public string? IssuerIdentificationNumber { get; set; }
    public string? AamvaVersion { get; set; }
    public string? LicenseNumber { get; set; }
    public string? FamilyName { get; set; }
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? DateOfBirth { get; set; }
    public string? ExpirationDate { get; set; }
    public string? IssueDate { get; set; }
    public string? Sex { get; set; }
    public string? EyeColor { get; set; }
    public string? Height { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
}
