// Stand-in for the licensing server that BriveRen.Client talks to. It refuses every request,
// always: each answer is 403 with a JSON refusal, so no licence can ever be granted through it.
var app = WebApplication.CreateBuilder(args).Build();

app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return context.Response.WriteAsJsonAsync(new
    {
        success = false,
        isValid = false,
        message = "The licensing stand-in accepts no licence."
    });
});

app.Run();
