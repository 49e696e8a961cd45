using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace RALDANO.ScannerBridge.Api.Filters;

/// <summary>
/// Restricts an action to callers that opened the admin page:
/// same-origin browser requests are allowed, while other cross-origin
/// browser requests are rejected. Scripts that send no Origin header
/// are unaffected.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RALDANOSameOriginAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        // A request with no Origin header, or an empty one, skips the check entirely.
        var origin = (string?)request.Headers.Origin;
        if (!string.IsNullOrEmpty(origin))
        {
            var expected = request.Scheme + "://" + request.Host.Value;
            if (!string.Equals(origin, expected, StringComparison.OrdinalIgnoreCase))
            {
                context.Result = new ObjectResult(new
                {
                    ok = false,
                    error = "Licence management is only available from the Scanner Bridge admin page."
                })
                { StatusCode = StatusCodes.Status403Forbidden };
                // Setting Result short-circuits the pipeline, so the action never runs.
                return;
            }
        }

        base.OnActionExecuting(context);
    }
}
