namespace RALDANO.ScannerBridge.Contracts.Settings;

/// <summary>The ServiceSettings section of the configuration.</summary>
public class RALDANOServiceSettings
{
    public int Port { get; set; } = 53052;
    public int RequestTimeoutMs { get; set; } = 300000;
    /// <summary>"LocalMachine", or anything else for CurrentUser.</summary>
    public string? CertificateStore { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string CertificateSubject { get; set; } = "CN=RALDANO Scanner Bridge";
}
