/*
 * Checks IDCardReader on AAMVA barcode text: IsAamva accepts text with the header and rejects the
 * variants below, and ReadPdf417DriversLicenseBarcode maps each element to a licence field.
 */
using RALDANO.ScannerBridge.IDCard;

namespace RALDANO.ScannerBridge.Tests;

public class IDCardReaderTests
{
    /// <summary>
    /// After the header come six issuer digits and a two-digit version, then one element per line
    /// as a three-letter id and its value, e.g. DCS gives FamilyName; the first, DAQ, follows the
    /// DL marker on the header line.
    /// </summary>
    internal const string AamvaText =
        "@\n\u001e\rANSI 636014080102DL00410278ZC03190024DLDAQD1234562\nDCSPUBLIC\nDACJOHN\nDADQUINCY\n" +
        "DBB08311977\nDBA08312030\nDBD08312022\nDBC1\nDAYBRO\nDAU069 IN\nDAG123 MAIN STREET\nDAISACRAMENTO\n" +
        "DAJCA\nDAK958220000\nDCGUSA\r";

    [Fact]
    public void ReadsAFullAamvaText()
    {
        Assert.True(IDCardReader.IsAamva(AamvaText));

        var licence = IDCardReader.ReadPdf417DriversLicenseBarcode(AamvaText);

        Assert.Equal("636014", licence.IssuerIdentificationNumber);
        Assert.Equal("08", licence.AamvaVersion);
        Assert.Equal("D1234562", licence.LicenseNumber);
        Assert.Equal("PUBLIC", licence.FamilyName);
        Assert.Equal("JOHN", licence.FirstName);
        Assert.Equal("QUINCY", licence.MiddleName);
        Assert.Equal("08311977", licence.DateOfBirth);
        Assert.Equal("08312030", licence.ExpirationDate);
        Assert.Equal("08312022", licence.IssueDate);
        Assert.Equal("1", licence.Sex);
        Assert.Equal("BRO", licence.EyeColor);
        Assert.Equal("069 IN", licence.Height);
        Assert.Equal("123 MAIN STREET", licence.Street);
        Assert.Equal("SACRAMENTO", licence.City);
        Assert.Equal("CA", licence.State);
        Assert.Equal("958220000", licence.PostalCode);
        Assert.Equal("USA", licence.Country);
    }

    [Theory]
    [InlineData("DAQD1234562\nDCSPUBLIC")]
    [InlineData("@\n\u001e\rXYZ 636014080102")]
    [InlineData("@\r\u001e\nANSI 636014080102")]
    public void TextWithoutTheHeaderIsNotAamva(string text)
    {
        Assert.False(IDCardReader.IsAamva(text));
    }
}
