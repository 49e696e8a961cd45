using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>
    /// Builds the RALDANO local-service certificate: an RSA keypair and a self-signed X.509v3 certificate
    /// that is valid for localhost and the loopback IPs, using only System.Security.Cryptography.
    /// </summary>
    public static class RALDANOCertificateFactory
    {
        public const string DefaultSubject = "CN=RALDANO Scanner Bridge";
        public const int DefaultValidityYears = 5;

        /// <summary>Generate a fresh 2048-bit RSA key + self-signed cert with localhost SANs.</summary>
        public static RALDANOGeneratedCertificate CreateSelfSigned(string subject = DefaultSubject, int validityYears = DefaultValidityYears)
        {
            // The key is disposed when this method returns, so both key encodings are exported
            // below before that happens.
            using var rsa = RSA.Create(2048);

            var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Subject Alternative Name — REQUIRED. Chrome/Firefox ignore CN for hostname matching.
            var sans = new SubjectAlternativeNameBuilder();
            sans.AddDnsName("localhost");
            sans.AddIpAddress(IPAddress.Loopback);       // 127.0.0.1
            sans.AddIpAddress(IPAddress.IPv6Loopback);   // ::1
            req.CertificateExtensions.Add(sans.Build(critical: false));

            // Key usage: digital signature + key encipherment (for TLS server auth).
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));

            // Extended key usage: server authentication.
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, critical: true));

            // Basic constraints: not a CA.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));

            // 16 random bytes give a 128-bit serial, so a regenerated certificate for the same
            // subject does not reuse a serial.
            var serial = new byte[16];
            RandomNumberGenerator.Fill(serial);
            // DER integers are signed; clearing the top bit keeps the first byte at 0x7F or below,
            // so the serial reads as positive and stays 16 bytes.
            serial[0] &= 0x7F; // keep the serial a positive integer (avoid the extra padding byte)

            // NotBefore is backdated one day so a client whose clock runs slightly behind still
            // accepts a freshly made certificate.
            var cert = req.Create(
                req.SubjectName,
                X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
                DateTimeOffset.Now.AddDays(-1),
                DateTimeOffset.Now.AddYears(validityYears),
                serial);

            // Only raw bytes, strings and the exported keys are returned, so the X509Certificate2
            // handle can be disposed here.
            try
            {
                return new RALDANOGeneratedCertificate(
                    cert.RawData,
                    privateKeyDer: rsa.ExportRSAPrivateKey(),
                    privateKeyPem: rsa.ExportRSAPrivateKeyPem(),
                    subject: cert.Subject,
                    thumbprint: cert.Thumbprint);
            }
            finally
            {
                cert.Dispose();
            }
        }
    }
}
