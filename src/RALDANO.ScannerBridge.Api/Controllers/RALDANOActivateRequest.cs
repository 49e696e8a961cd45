/*
 * A data holder with one nullable, settable Key string.
 */
namespace RALDANO.ScannerBridge.Api.Controllers;

public sealed class RALDANOActivateRequest
{
    public string? Key { get; set; }
}
