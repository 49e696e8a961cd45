using System.Security.Cryptography.X509Certificates;

namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>Where the service's TLS certificate is installed and trusted.</summary>
    public interface IASWCNCertificateStore
    {
        void Install(X509Certificate2 certificate);
        void Uninstall(string subject);
        X509Certificate2? Find(string subject);
        bool IsTrusted(string subject);
    }
}
