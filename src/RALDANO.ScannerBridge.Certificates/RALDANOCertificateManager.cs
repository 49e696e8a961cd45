/*
 * Finds an existing server certificate in the X509 "My" stores and keeps it for later validity,
 * thumbprint and removal calls. EnsureCertificateExistsAsync has to run first. It tries the
 * configured thumbprint, then the configured subject in the chosen store, and then that subject in
 * CurrentUser when LocalMachine was chosen. The first match that has a private key and passes
 * IsCertificateValid is remembered. When nothing matches it throws rather than creating a
 * certificate. RemoveCertificateAsync deletes the remembered certificate by thumbprint from both
 * stores and then forgets it.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RALDANO.ScannerBridge.Contracts.Settings;

namespace RALDANO.ScannerBridge.Certificates
{
    public class RALDANOCertificateManager : IASWCNCertificateManager
    {
        private readonly ILogger<RALDANOCertificateManager> _logger;
        private readonly RALDANOServiceSettings _settings;
        /// <summary>
        /// Set only by a successful EnsureCertificateExistsAsync and cleared by
        /// RemoveCertificateAsync; while it is null, IsCertificateValid() returns false and
        /// GetCertificateThumbprint returns null.
        /// </summary>
        private X509Certificate2? _certificate;

        public RALDANOCertificateManager(
            ILogger<RALDANOCertificateManager> logger,
            IOptions<RALDANOServiceSettings> settings)
        {
            _logger = logger;
            _settings = settings.Value;
        }

        /// <summary>
        /// Runs the synchronous store searches on a thread-pool thread; each successful branch
        /// logs, remembers and returns the certificate, so calling again can replace the remembered
        /// one.
        /// </summary>
        public async Task<X509Certificate2> EnsureCertificateExistsAsync()
        {
            return await Task.Run(() =>
            {
                // Only the exact, case-sensitive text "LocalMachine" selects the machine store;
                // any other value, including null or "localmachine", selects CurrentUser.
                var storeLocation = _settings.CertificateStore == "LocalMachine" 
                    ? StoreLocation.LocalMachine 
                    : StoreLocation.CurrentUser;

                // 1. Try by thumbprint if specified
                if (!string.IsNullOrEmpty(_settings.CertificateThumbprint))
                {
                    // A thumbprint match that lacks a private key or fails the date check is not
                    // an error here: the search falls through to the subject lookup.
                    var byThumbprint = FindCertificateByThumbprint(_settings.CertificateThumbprint, storeLocation);
                    if (byThumbprint != null && IsCertificateValid(byThumbprint))
                    {
                        _logger.LogInformation(
                            "Using certificate by thumbprint: {Thumbprint}, expires {Expiry}",
                            _settings.CertificateThumbprint,
                            byThumbprint.NotAfter);
                        _certificate = byThumbprint;
                        return byThumbprint;
                    }
                }

                // 2. Search by Subject
                var cert = FindCertificateBySubject(
                    _settings.CertificateSubject, 
                    storeLocation);

                if (cert != null && IsCertificateValid(cert))
                {
                    _logger.LogInformation(
                        "Using existing certificate: {Subject}, expires {Expiry}", 
                        cert.Subject, 
                        cert.NotAfter);
                    
                    _certificate = cert;
                    return cert;
                }

                // 3. If LocalMachine fails, fall back to CurrentUser
                if (storeLocation == StoreLocation.LocalMachine)
                {
                    // This fallback runs only for a LocalMachine setting, because a CurrentUser
                    // setting has already searched CurrentUser in step 2.
                    cert = FindCertificateBySubject(_settings.CertificateSubject, StoreLocation.CurrentUser);
                    if (cert != null && IsCertificateValid(cert))
                    {
                        _logger.LogInformation(
                            "Using existing certificate from CurrentUser store: {Subject}",
                            cert.Subject);
                        _certificate = cert;
                        return cert;
                    }
                }

                // 4. No certificate found, do NOT auto-create
                //    User must explicitly run: RALDANO.ScannerBridge.CertManager.exe install
                _logger.LogWarning("No valid certificate found. Please run RALDANO.ScannerBridge.CertManager.exe install");
                // Thrown inside Task.Run, so the caller sees it only when it awaits the returned
                // task.
                throw new InvalidOperationException("Certificate not found. Please run RALDANO.ScannerBridge.CertManager.exe install first.");
            });
        }

        /// <summary>
        /// Rechecks the dates at call time, so a certificate accepted earlier becomes invalid once
        /// the current time is within one day of its NotAfter.
        /// </summary>
        public bool IsCertificateValid() => IsCertificateValid(_certificate);

        public string? GetCertificateThumbprint() => _certificate?.Thumbprint;

        public Task RemoveCertificateAsync()
        {
            return Task.Run(() =>
            {
                // Only the remembered certificate is removed, so without a prior successful
                // EnsureCertificateExistsAsync this does nothing apart from logging.
                if (_certificate == null)
                {
                    _logger.LogWarning("No certificate to remove");
                    return;
                }

                try
                {
                    // Remove from CurrentUser store (primary), then LocalMachine (best-effort)
                    RemoveCertificateFromStore(_certificate.Thumbprint, StoreLocation.CurrentUser);
                    // A LocalMachine failure is only logged, while a CurrentUser failure reaches
                    // the outer catch, is rethrown and leaves _certificate set.
                    try
                    {
                        RemoveCertificateFromStore(_certificate.Thumbprint, StoreLocation.LocalMachine);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not remove certificate from LocalMachine store (may require admin rights)");
                    }

                    // Cleared only after the CurrentUser removal succeeded, so a retry can still
                    // use the thumbprint.
                    _certificate = null;
                    _logger.LogInformation("Certificate removed successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to remove certificate");
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns the first match only if it has a private key; any store error is logged at Debug
        /// level and returned as null, the same as not found.
        /// </summary>
        private X509Certificate2? FindCertificateByThumbprint(string thumbprint, StoreLocation location)
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);

                var certificates = store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    false);

                if (certificates.Count > 0)
                {
                    var cert = certificates[0];
                    if (!cert.HasPrivateKey)
                    {
                        _logger.LogWarning("Certificate found by thumbprint but has no private key in {Location}", location);
                        return null;
                    }
                    return cert;
                }

                return null;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error searching for certificate by thumbprint in {Location}", location);
                return null;
            }
        }

        private X509Certificate2? FindCertificateBySubject(string subject, StoreLocation location)
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);

                // Try exact DN match
                var certificates = store.Certificates.Find(
                    X509FindType.FindBySubjectDistinguishedName,
                    subject,
                    false);

                // If not found, try partial match on CN
                if (certificates.Count == 0)
                {
                    // Extract CN from subject if it's in CN=... format
                    var cn = subject.Replace("CN=", "");
                    // Fallback search: Replace strips every "CN=", so "CN=Bridge" becomes
                    // "Bridge", and FindBySubjectName then matches certificates whose subject name
                    // contains that text.
                    certificates = store.Certificates.Find(
                        X509FindType.FindBySubjectName,
                        cn,
                        false);
                }

                // Return the first valid certificate with a private key
                var cert = certificates
                    .Where(c => c.HasPrivateKey)
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault(c => IsCertificateValid(c));

                // Reached both when no match has a private key and when every match with a key
                // fails IsCertificateValid.
                if (cert == null && certificates.Count > 0)
                {
                    _logger.LogWarning("Found certificate(s) by subject but none have private keys in {Location}", location);
                }

                return cert;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error searching for certificate by subject in {Location}", location);
                return null;
            }
        }

        /// <summary>
        /// Opens the store read-write, which LocalMachine can refuse without elevated rights; every
        /// certificate with this thumbprint is removed, and finding none is a no-op.
        /// </summary>
        private void RemoveCertificateFromStore(string thumbprint, StoreLocation location)
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadWrite);

            var certificates = store.Certificates.Find(
                X509FindType.FindByThumbprint,
                thumbprint,
                false);

            foreach (var cert in certificates)
            {
                store.Remove(cert);
                _logger.LogInformation(
                    "Removed certificate {Thumbprint} from {Location}", 
                    thumbprint, 
                    location);
            }
        }

        /// <summary>
        /// Compares local DateTime.Now with NotBefore and NotAfter, which X509Certificate2 reports
        /// in local time; a null certificate counts as invalid.
        /// </summary>
        private bool IsCertificateValid(X509Certificate2? cert)
        {
            if (cert == null) return false;

            var now = DateTime.Now;

            // Check if certificate is within valid date range
            if (now < cert.NotBefore)
            {
                _logger.LogWarning("Certificate is not yet valid (NotBefore: {NotBefore})", cert.NotBefore);
                return false;
            }

            // The one-day margin rejects certificates about to expire: with NotAfter at noon on
            // day 10, the certificate is refused from just after noon on day 9.
            if (now > cert.NotAfter.AddDays(-1))
            {
                _logger.LogWarning(
                    "Certificate is expired or expiring soon (NotAfter: {NotAfter})", 
                    cert.NotAfter);
                return false;
            }

            return true;
        }
    }
}
