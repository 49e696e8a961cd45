using RALDANO.ScannerBridge.Contracts.Enums;

namespace RALDANO.ScannerBridge.Contracts.DTOs;

/// <summary>One command for the scanner host, with what that command needs.</summary>
public class RALDANOScanCommand
{
    public RALDANOCommandType CommandType { get; set; }
    public string? SourceName { get; set; }
    public RALDANOScanParameters? Parameters { get; set; }
    public int TimeoutMs { get; set; }
    public string? ActivationKey { get; set; }
    public string? RequestId { get; set; }
}
