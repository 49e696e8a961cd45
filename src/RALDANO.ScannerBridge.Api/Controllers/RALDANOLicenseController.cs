using System.Text.RegularExpressions;
using RALDANO.ScannerBridge.Api.Filters;
using RALDANO.ScannerBridge.Core.Services;
using Microsoft.AspNetCore.Mvc;

namespace RALDANO.ScannerBridge.Api.Controllers
{
    // Licensing endpoints for the scanner bridge.
    //
    // These endpoints let a browser frontend inspect the licence state and enter or
    // deactivate a key. All of them are same-origin only.
    [ApiController]
    [Route("api/license")]
    [RALDANOSameOrigin]
    public partial class RALDANOLicenseController : ControllerBase
    {
        private readonly ILogger<RALDANOLicenseController> _logger;

        public RALDANOLicenseController(ILogger<RALDANOLicenseController> logger)
            => _logger = logger;

        /// <summary>Current licence state, including per-product activation.</summary>
        [HttpGet("status")]
        [Produces("application/json")]
        public IActionResult Status()
        {
            // The boolean result is discarded. The reply is built only from CurrentState.
            LicenseHelper.IsLicenseValid();
            return Ok(CurrentState());
        }

        /// <summary>Validates and activates a licence key. Body: { "key": "XXXX-XXXX-..." }</summary>
        [HttpPost("activate")]
        [Produces("application/json")]
        public async Task<IActionResult> Activate([FromBody] RALDANOActivateRequest request)
        {
            // A missing body, a null key and a whitespace-only key all end up empty here and get a
            // 400.
            var key = request?.Key?.Trim();
            if (string.IsNullOrEmpty(key))
                return BadRequest(new { success = false, message = "A licence key is required." });

            // The check runs after trimming, so surrounding spaces pass. Case is kept as typed, so
            // "abcd-1234-EFGH-5678-ijkl" matches and is sent unchanged.
            if (!LicenceKeyPattern().IsMatch(key))
                return BadRequest(new
                {
                    success = false,
                    message = "That does not look like a licence key. Expected five groups " +
                              "of four, e.g. ABCD-1234-EFGH-5678-IJKL."
                });

            try
            {
                bool ok = await LicenseHelper.ActivateLicense(key);
                // Logs only the outcome, never the key.
                _logger.LogInformation("Licence activation {Outcome}", ok ? "succeeded" : "was rejected");
                // A rejected key still returns 200 with success false. Only a thrown exception
                // produces 503, so the frontend must read success.
                return Ok(new
                {
                    success = ok,
                    message = ok
                        ? "Licence activated."
                        : "The licensing service rejected that key. Check it and try again.",
                    state = CurrentState()
                });
            }
            catch (Exception ex)
            {
                // Never echo the key; just report that validation could not complete.
                _logger.LogError(ex, "Licence activation failed");
                return StatusCode(503, new
                {
                    success = false,
                    message = "Could not reach the licensing service. Check the network and try again."
                });
            }
        }

        /// <summary>Deactivates the current licence so it can be activated elsewhere.</summary>
        [HttpPost("deactivate")]
        [Produces("application/json")]
        public async Task<IActionResult> Deactivate()
        {
            try
            {
                bool ok = await LicenseHelper.DeactivateLicence();
                _logger.LogInformation("Licence deactivation {Outcome}", ok ? "succeeded" : "failed");
                // This follows the same contract as Activate: a failed deactivation is 200 with
                // success false, and state shows whatever LicenseHelper reports afterwards.
                return Ok(new
                {
                    success = ok,
                    message = ok
                        ? "Licence deactivated. It can now be activated on another machine."
                        : "Could not deactivate the licence.",
                    state = CurrentState()
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Licence deactivation failed");
                // Any exception is reported as the licensing service being unreachable, whatever
                // its cause. The details go only to the log.
                return StatusCode(503, new
                {
                    success = false,
                    message = "Could not reach the licensing service. Check the network and try again."
                });
            }
        }

        // Shape shared by the status and the mutation responses, so the frontend can
        // render either from one place.
        private static object CurrentState() => new
        {
            activated = LicenseHelper.IsLicenseActivated,
            licence = LicenseHelper.LicenceDisplay ?? string.Empty,
            activeLicences = new
            {
                barcode = LicenseHelper.BarcodeActiveLicenceStatus,
                ocr = LicenseHelper.OcrActiveLicenceStatus,
                thirdPartyScanner = LicenseHelper.ThirdPartyScannerActiveLicenceStatus,
                watermark = LicenseHelper.WatermarkActiveLicenceStatus
            }
        };

        // Five groups of four alphanumerics. Rejects paste noise and keeps the service
        // from forwarding arbitrary text to the licensing endpoint.
        [GeneratedRegex(@"^[A-Za-z0-9]{4}(-[A-Za-z0-9]{4}){4}$")]
        private static partial Regex LicenceKeyPattern();
    }
}
