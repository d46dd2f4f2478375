/*
 * Maps GET /api/health to report status "ok", the entry assembly's version or "0.0.0" when it is
 * unavailable, and the current UTC time.
 */
namespace WelreZo.Api.Endpoints;

public static class HealthEndpoints
{
    public static IEndpointRouteBuilder MapHealthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/health", () =>
        {
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
            return Results.Ok(ApiResponse<HealthInfo>.Ok(new HealthInfo("ok", version, DateTimeOffset.UtcNow)));
        });
        return app;
    }
}
