using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>
    /// macOS certificate store backed by the login keychain, driven through the system
    /// <c>/usr/bin/security</c> command-line tool (no P/Invoke to Security.framework needed).
    ///
    /// The certificate + its private key are imported into the login keychain
    /// (<c>security import</c>), and the certificate is added to the system keychain's
    /// trust settings (<c>security add-trusted-cert -r trustRoot</c>) so TLS clients trust it.
    /// Setting system trust requires root.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    public sealed class RALDANOMacKeychainCertificateStore : IASWCNCertificateStore
    {
        private const string SystemKeychain = "/Library/Keychains/System.keychain";
        private readonly IReadOnlyList<string> _trustedApplications;

        /// <param name="trustedApplicationPaths">
        /// Application paths granted keychain access to the imported key and certificate
        /// (passed as <c>-T</c> to <c>security import</c>).
        /// </param>
        public RALDANOMacKeychainCertificateStore(IEnumerable<string>? trustedApplicationPaths = null)
        {
            // The list is copied, so later changes to the caller's sequence do not affect the -T
            // arguments.
            _trustedApplications = trustedApplicationPaths?.ToArray() ?? Array.Empty<string>();
        }

        // On macOS the private key cannot be supplied with a single certificate, so installation
        // goes through Install(RALDANOGeneratedCertificate).
        public void Install(X509Certificate2 certificate)
        {
            // Always throws: keychain import needs the separate PEM private key that only
            // RALDANOGeneratedCertificate carries.
            throw new PlatformNotSupportedException(
                "On macOS install the certificate and key separately: Install(RALDANOGeneratedCertificate).");
        }

        /// <summary>Import the certificate + private key pair into the user's login keychain.</summary>
        public void Install(RALDANOGeneratedCertificate generated)
        {
            ArgumentNullException.ThrowIfNull(generated);

            // Best-effort cleanup of any previous install with the same subject, so re-installs
            // don't fail on duplicate-identity errors.
            TryDeleteIdentity(generated.Subject);

            // The certificate temp file is written before the try block. If writing the key file
            // throws, this file is never deleted.
            var certPem = WriteTempPem(new string(PemEncoding.Write("CERTIFICATE", generated.CertificateDer)));

            // Import the private key first, then the certificate, granting access to the trusted applications.
            var pemPath = WriteTempPem(generated.PrivateKeyPem);
            try
            {
                // The key is imported before the certificate so the keychain can pair them into an
                // identity when the certificate arrives.
                ImportOrThrow(pemPath, what: "private key");
                ImportOrThrow(certPem, "certificate");
            }
            finally
            {
                TryDelete(pemPath);
                TryDelete(certPem);
            }
        }

        /// <summary>
        /// The -T paths are added to each import so those applications can use the item without a
        /// keychain prompt.
        /// </summary>
        private void ImportOrThrow(string pemPath, string what)
        {
            var args = new List<string> { "import", pemPath, "-k", LoginKeychainPath() };
            foreach (var app in _trustedApplications)
            {
                args.Add("-T");
                args.Add(app);
            }

            var result = RALDANOSecurityCli.Run(args.ToArray());
            // An "already exists" message is accepted, so importing the same key or certificate
            // again does not throw.
            if (!result.Succeeded && !result.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Importing the {what} failed: {result.Message}");
            }
        }

        /// <summary>
        /// Add the certificate to the system keychain with "Always Trust" for the SSL policy,
        /// so the browser trusts the RALDANO-issued TLS certificate. Requires root.
        /// </summary>
        public void Trust(RALDANOGeneratedCertificate generated)
        {
            ArgumentNullException.ThrowIfNull(generated);

            var pem = new string(PemEncoding.Write("CERTIFICATE", generated.CertificateDer));
            var pemPath = WriteTempPem(pem);
            try
            {
                // -d writes admin trust settings and -r trustRoot marks the certificate as trusted
                // for the ssl policy; the process must run as root.
                var result = RALDANOSecurityCli.Run("add-trusted-cert", "-d",
                    "-r", "trustRoot", "-p", "ssl",
                    "-k", SystemKeychain, pemPath);

                if (!result.Succeeded)
                {
                    throw new InvalidOperationException(
                        $"Setting system trust failed (requires root): {result.Message}");
                }
            }
            finally
            {
                TryDelete(pemPath);
            }
        }

        /// <summary>Remove the certificate (and its identity) from the login keychain.</summary>
        public void Uninstall(string subject)
        {
            // Best-effort: a missing identity is not an error for uninstall.
            var result = RALDANOSecurityCli.Run("delete-identity", "-c", ExtractCommonName(subject));
            // A not-found message counts as success so uninstalling twice is harmless; other
            // failures throw.
            if (!result.Succeeded && !LooksLikeNotFound(result.Message))
            {
                throw new InvalidOperationException(
                    $"Keychain removal failed: {result.Message}");
            }
        }

        /// <summary>
        /// Look up the installed certificate by exact subject DN in the current user's store,
        /// preferring one that has a private key.
        /// </summary>
        public X509Certificate2? Find(string subject)
        {
            // Searches the .NET CurrentUser store, not a keychain path given by the caller.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            // Exact DN match
            var byDn = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false);
            foreach (var cert in byDn)
            {
                if (cert.HasPrivateKey) { return cert; }
            }

            // With no keyed match, the first DN match is returned even without a key; callers must
            // check HasPrivateKey themselves.
            return byDn.Count > 0 ? byDn[0] : null;
        }

        /// <summary>True if the certificate is trusted by macOS for SSL.</summary>
        public bool IsTrusted(string subject)
        {
            var cert = Find(subject);
            if (cert is null) { return false; }

            var pem = new string(PemEncoding.Write("CERTIFICATE", cert.RawData));
            var pemPath = WriteTempPem(pem);
            try
            {
                // Success means macOS evaluates the certificate as trusted for the SSL policy, not
                // just that it is installed.
                var result = RALDANOSecurityCli.Run(
                    "verify-cert", "-c", pemPath, "-p", "ssl");
                return result.Succeeded;
            }
            finally
            {
                TryDelete(pemPath);
            }
        }

        /// <summary>
        /// Export the certificate for the given subject from the given keychain as a PEM string,
        /// or null if it is not found.
        /// </summary>
        public static string? ExportPemFromKeychain(string subject, string keychainPath)
        {
            var cn = ExtractCommonName(subject);
            var result = RALDANOSecurityCli.Run(
                "find-certificate", "-c", cn, "-p", keychainPath);
            // An exit code of zero alone is not enough; the output must contain a PEM block before
            // it is returned.
            if (!result.Succeeded || !result.StandardOutput.Contains("BEGIN CERTIFICATE"))
            {
                return null;
            }

            return result.StandardOutput;
        }

        /// <summary>Add a PEM certificate to the system keychain with "Always Trust" for SSL. Requires root.</summary>
        public void TrustPem(string certificatePem)
        {
            var path = WriteTempPem(certificatePem);
            try
            {
                var result = RALDANOSecurityCli.Run("add-trusted-cert", "-d",
                    "-r", "trustRoot", "-p", "ssl", "-k", SystemKeychain, path);
                if (!result.Succeeded)
                {
                    throw new InvalidOperationException($"Setting system trust failed (requires root): {result.Message}");
                }
            }
            finally
            {
                TryDelete(path);
            }
        }

        private static string LoginKeychainPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Keychains", "login.keychain-db");
        }

        private static string WriteTempPem(string pem)
        {
            // A random GUID name keeps concurrent calls from overwriting each other's temp files.
            var path = Path.Combine(Path.GetTempPath(), $"raldano-{Guid.NewGuid():N}.pem");
            File.WriteAllText(path, pem);
            if (!OperatingSystem.IsWindows())
            {
                // Mode 0600 is set after the write, so the key briefly has the default permissions
                // until this call runs.
                File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }

            return path;
        }

        private static void TryDeleteIdentity(string subject)
        {
            try
            {
                // The result is ignored, so a failed delete lets the import go ahead and rely on
                // its "already exists" tolerance.
                RALDANOSecurityCli.Run("delete-identity", "-c", ExtractCommonName(subject));
            }
            catch
            {
                // Removal of a non-existent identity may fail; ignore here.
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // Best-effort temp cleanup.
            }
        }

        private static bool LooksLikeNotFound(string message)
        {
            // Matching on "SecItemDelete" treats any error that mentions that call as not found.
            return message.Contains("could not be found", StringComparison.OrdinalIgnoreCase)
                || message.Contains("No identity found", StringComparison.OrdinalIgnoreCase)
                || message.Contains("SecItemDelete", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "CN=Foo, O=Bar" gives "Foo". Without a CN part the whole trimmed subject is returned, so
        /// delete-identity and find-certificate match on the full text.
        /// </summary>
        private static string ExtractCommonName(string subject)
        {
            foreach (var part in subject.Split(','))
            {
                var t = part.Trim();
                if (t.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    return t[3..].Trim();
                }
            }

            return subject.Trim();
        }
    }
}
