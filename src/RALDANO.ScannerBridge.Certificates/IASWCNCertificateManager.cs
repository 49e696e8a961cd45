using System.Security.Cryptography.X509Certificates;

namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>Finds the service's TLS certificate in the certificate stores.</summary>
    public interface IASWCNCertificateManager
    {
        Task<X509Certificate2> EnsureCertificateExistsAsync();
        bool IsCertificateValid();
        string? GetCertificateThumbprint();
        Task RemoveCertificateAsync();
    }
}
