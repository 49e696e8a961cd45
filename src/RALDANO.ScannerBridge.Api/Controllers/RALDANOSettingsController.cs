/*
 * Reads and saves daemon settings under api/settings through an optional settings provider. The
 * defaults read is open to any caller, while the full read and the save use the same-origin
 * filter, which rejects browser requests whose Origin differs from this host. All three actions
 * first check for a provider and answer 501 when there is none. Otherwise the reads call Get, and
 * the save passes the body to Save and echoes the result along with the storage path.
 */
using RALDANO.ScannerBridge.Api.Filters;
using RALDANO.ScannerBridge.Contracts.Settings;
using Microsoft.AspNetCore.Mvc;

namespace RALDANO.ScannerBridge.Api.Controllers;

[ApiController]
[Route("api/settings")]
public sealed class RALDANOSettingsController : ControllerBase
{
    private readonly ILogger<RALDANOSettingsController> _logger;
    /// <summary>
    /// Null when no provider is supplied, and every action then returns 501.
    /// </summary>
    private readonly IASWCNSettingsProvider? _settings;

    public RALDANOSettingsController(ILogger<RALDANOSettingsController> logger, IASWCNSettingsProvider? settings = null)
    {
        _logger = logger;
        _settings = settings;
    }

    /// <summary>
    /// The defaults the daemon was booted with (or later changes to them) -
    /// deliberately not same-origin restricted: consumers read it to prefill
    /// their own forms.
    /// </summary>
    [HttpGet("defaults")]
    [Produces("application/json")]
    public IActionResult GetDefaults()
    {
        if (_settings is null)
        {
            return Unavailable();
        }

        var s = _settings.Get();
        // Enum settings are sent by name through ToString rather than as numbers.
        return Ok(new
        {
            ok = true,
            defaultResolution = s.DefaultResolution,
            defaultColorMode = s.DefaultColorMode.ToString(),
            defaultPageSize = s.DefaultPageSize.ToString(),
            defaultImageFormat = s.DefaultImageFormat.ToString(),
        });
    }

    [HttpGet]
    [RALDANOSameOrigin]
    [Produces("application/json")]
    public IActionResult Get()
    {
        if (_settings is null)
        {
            return Unavailable();
        }

        return Ok(new
        {
            ok = true,
            settings = _settings.Get(),
            path = _settings.StoragePath,
        });
    }

    [HttpPost]
    [RALDANOSameOrigin]
    [Produces("application/json")]
    public IActionResult Save([FromBody] RALDANODaemonSettings incoming)
    {
        if (_settings is null)
        {
            return Unavailable();
        }

        if (incoming is null)
        {
            return BadRequest(new { ok = false, error = "No settings supplied" });
        }

        // The reply carries what Save returns rather than the incoming body, so any changes Save
        // makes show up to the caller.
        var saved = _settings.Save(incoming);
        _logger.LogInformation("Settings saved from the admin page");
        return Ok(new
        {
            ok = true,
            message = "Settings saved",
            settings = saved,
            path = _settings.StoragePath,
            note = new[] { "enableLogging", "logDirectory", "logRetainDays" },
        });
    }

    /// <summary>
    /// Uses 501 rather than a 4xx code, because a missing provider is a limit of the host, not a
    /// caller error.
    /// </summary>
    private IActionResult Unavailable()
        => StatusCode(StatusCodes.Status501NotImplemented,
            new { ok = false, error = "This host does not support editable settings" });
}
