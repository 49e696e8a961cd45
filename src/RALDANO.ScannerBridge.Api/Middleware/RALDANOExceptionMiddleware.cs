/*
 * Wraps the rest of the request pipeline and turns an exception escaping it into a status code,
 * usually with a camel-cased JSON body of success, errorCode, message and timestamp. The catch
 * clauses are tried in order, so once the response has started the connection is aborted whatever
 * the exception type. Otherwise cancellation, timeouts, invalid operations and everything else
 * each get their own status.
 */
using System.Net;
using System.Text.Json;

namespace RALDANO.ScannerBridge.Api.Middleware
{
    /// <summary>
    /// Catches unhandled exceptions and returns structured JSON responses.
    /// </summary>
    public class RALDANOExceptionMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<RALDANOExceptionMiddleware> _logger;

        public RALDANOExceptionMiddleware(RequestDelegate next, ILogger<RALDANOExceptionMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Only exceptions thrown by components registered after this middleware reach the
                // catch clauses below.
                await _next(context);
            }
            catch (Exception ex) when (context.Response.HasStarted)
            {
                // Status and body are already on their way, so no error response can follow. The
                // connection is aborted, and the client sees a broken transfer, not a short one.
                _logger.LogError(ex, "Request failed after its response started: {Path}", context.Request.Path);
                context.Abort();
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Request cancelled: {Path}", context.Request.Path);
                // Only the status is set here and no body is written. TaskCanceledException
                // derives from OperationCanceledException, so it also lands in this clause.
                context.Response.StatusCode = 408; // Request Timeout
            }
            catch (TimeoutException ex)
            {
                _logger.LogError(ex, "Request timeout: {Path}", context.Request.Path);
                await WriteErrorResponse(context, HttpStatusCode.GatewayTimeout, "TIMEOUT", "The operation timed out");
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogError(ex, "Invalid operation: {Path}", context.Request.Path);
                // The exception's own message goes to the client, whereas the timeout and generic
                // cases send fixed text.
                await WriteErrorResponse(context, HttpStatusCode.BadRequest, "INVALID_OPERATION", ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception: {Path}", context.Request.Path);
                await WriteErrorResponse(context, HttpStatusCode.InternalServerError, "INTERNAL_ERROR", "An unexpected error occurred");
            }
        }

        private static async Task WriteErrorResponse(HttpContext context, HttpStatusCode statusCode, string errorCode, string message)
        {
            context.Response.ContentType = "application/json";
            // Content type and status are set before the body is written because headers cannot
            // change once writing starts.
            context.Response.StatusCode = (int)statusCode;

            var errorResponse = new { success = false, errorCode, message, timestamp = DateTime.UtcNow };
            var json = JsonSerializer.Serialize(errorResponse, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            await context.Response.WriteAsync(json);
        }
    }
}
