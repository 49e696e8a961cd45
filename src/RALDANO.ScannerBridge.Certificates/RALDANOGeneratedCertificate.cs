/*
 * Holds a generated certificate's DER bytes, its private key as PEM text, its subject and its
 * thumbprint. All are fixed at construction and read-only afterwards.
 */
namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>A generated certificate and its private key, as raw encodings.</summary>
    public sealed class RALDANOGeneratedCertificate
    {
        public RALDANOGeneratedCertificate(byte[] certificateDer, byte[] privateKeyDer, string privateKeyPem, string subject, string thumbprint)
        {
            CertificateDer = certificateDer;
            PrivateKeyPem = privateKeyPem;
            Subject = subject;
            Thumbprint = thumbprint;
        }

        public byte[] CertificateDer { get; }
        public string PrivateKeyPem { get; }
        public string Subject { get; }
        public string Thumbprint { get; }
    }
}
