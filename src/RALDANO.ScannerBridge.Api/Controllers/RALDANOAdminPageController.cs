using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;

namespace RALDANO.ScannerBridge.Api.Controllers;

/// <summary>
/// Serves the control-panel frontend - it talks to the /api/* endpoints
/// from the same origin, so no second origin or port is needed.
/// </summary>
[ApiController]
public sealed class RALDANOAdminPageController : ControllerBase
{
    [HttpGet("/admin")]
    public IActionResult Index()
    {
        var asm = typeof(RALDANOAdminPageController).Assembly;
        // Resource names carry a namespace and folder prefix, so match by suffix. If several names
        // match, the first one is used.
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("admin.html", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return NotFound("Admin page resource missing from the assembly.");
        }

        // The name came from this assembly's own resource list, so the stream is assumed to exist.
        using var stream = asm.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        return Content(reader.ReadToEnd(), "text/html; charset=utf-8");
    }
}
