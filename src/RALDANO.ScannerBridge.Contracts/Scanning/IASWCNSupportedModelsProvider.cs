/*
 * Reports the scanner models the drivers recognise, each with its name, its USB vendor and product
 * IDs, and its driver.
 */
namespace RALDANO.ScannerBridge.Contracts.Scanning;

/// <summary>The scanner models that the installed drivers recognise.</summary>
public interface IASWCNSupportedModelsProvider
{
    Task<IReadOnlyList<RALDANOSupportedModel>> GetSupportedModelsAsync();
}

public class RALDANOSupportedModel
{
    public string Name { get; set; } = string.Empty;
    public int UsbVendorId { get; set; }
    public int UsbProductId { get; set; }
    public string Driver { get; set; } = string.Empty;
}
