using System.Text.Json.Serialization;
using RALDANO.ScannerBridge.Api.Middleware;

namespace RALDANO.ScannerBridge.Api;

/// <summary>
/// The web host's services and pipeline: the Api assembly's controllers, open CORS, and the
/// exception middleware in front of everything.
/// </summary>
public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(options =>
            {
                // The controllers check required values themselves and answer in their own shape.
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
            })
            .AddApplicationPart(typeof(Startup).Assembly)
            .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        // Pages on other origins call the bridge; RALDANOSameOrigin keeps the licence and settings
        // endpoints to the admin page.
        services.AddCors(options => options.AddDefaultPolicy(policy =>
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<RALDANOExceptionMiddleware>();
        app.UseRouting();
        app.UseCors();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
