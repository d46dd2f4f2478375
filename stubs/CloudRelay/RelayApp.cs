// Plain stand-in for the maker's cloud relay (sign-in, plan/quota, model), run on loopback for development and
// tests: this file starts it and maps its HTTP routes.
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;

namespace CloudRelay;

/// <summary>Starts the stand-in relay; <see cref="Create"/> lets a test run it in its own process.</summary>
public static class RelayApp
{
    /// <summary>appsettings.json as the build copies it to the output folder (see CloudRelay.csproj).</summary>
    private const string SettingsFile = "CloudRelay.settings.json";

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// The relay, not yet started, listening on Relay:Url. Only its own settings file and the command line are
    /// read, so nothing of a host program's appsettings.json or environment reaches it.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.Sources.Clear();
        builder.Configuration
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, SettingsFile), optional: false)
            .AddCommandLine(args);
        var settings = builder.Configuration.GetSection("Relay").Get<RelaySettings>() ?? new RelaySettings();
        builder.Services.AddSingleton(new RelayAccounts(settings));

        var app = builder.Build();
        app.Urls.Add(settings.Url);
        MapRoutes(app);
        return app;
    }

    private static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/ping", () => Results.Ok(new { ok = true }));
        app.MapPost("/v1/telemetry/events", (RelayAccounts relay) =>
            Results.Accepted(value: new { received = relay.CountTelemetryEvent() }));
        app.MapGet("/v1/telemetry/events", (RelayAccounts relay) => Results.Ok(new { received = relay.TelemetryEvents }));

        app.MapPost("/v1/auth/register", (Credentials c, RelayAccounts relay) => relay.Register(c.Email, c.Password));
        app.MapPost("/v1/auth/login", (Credentials c, RelayAccounts relay) => relay.Login(c.Email, c.Password));
        app.MapPost("/v1/auth/refresh", (RefreshRequest r, RelayAccounts relay) => relay.Refresh(r.RefreshToken));
        app.MapPost("/v1/auth/logout", (RefreshRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.Logout(Bearer(http), r.RefreshToken));
        app.MapGet("/v1/auth/session", (HttpRequest http, RelayAccounts relay) => relay.Session(Bearer(http)));

        app.MapPost("/v1/auth/oauth/{provider}/start", (string provider, OAuthStartRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.StartOAuth(provider, r.RedirectUri, $"{http.Scheme}://{http.Host}/v1/auth/oauth/{provider}/authorize"));
        app.MapGet("/v1/auth/oauth/{provider}/authorize", (string provider, string state, RelayAccounts relay) =>
            relay.Authorize(provider, state));
        app.MapPost("/v1/auth/oauth/{provider}/complete", (string provider, OAuthCompleteRequest r, RelayAccounts relay) =>
            relay.CompleteOAuth(provider, r.Code, r.State, r.RedirectUri));

        app.MapGet("/v1/llm/test", (HttpRequest http, RelayAccounts relay) => relay.TestModel(Bearer(http)));
        app.MapPost("/v1/llm/generate", (SqlGenerationRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.ModelCall(Bearer(http), () => RelayModel.Generate(r)));
        app.MapPost("/v1/llm/route", (RouteRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.ModelCall(Bearer(http), () => RelayModel.Route(r.Question, r.Candidates, r.MaxTables)));
        app.MapPost("/v1/llm/verify", (SchemaRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.ModelCall(Bearer(http), () => new { passed = RelayModel.Verify(r.Question ?? string.Empty, r.Schema) }));
        app.MapPost("/v1/llm/scan", (SchemaRequest r, HttpRequest http, RelayAccounts relay) =>
            relay.ModelCall(Bearer(http), () => RelayModel.Scan(r.Schema)));
    }

    private static string? Bearer(HttpRequest http)
    {
        var header = http.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private sealed record Credentials(string? Email, string? Password);

    private sealed record RefreshRequest(string? RefreshToken);

    private sealed record OAuthStartRequest(string? RedirectUri);

    private sealed record OAuthCompleteRequest(string? Code, string? State, string? RedirectUri);

    private sealed record RouteRequest(string Question, IReadOnlyList<TableRouteCandidate> Candidates, int MaxTables);

    /// <summary>The body of verify (question and schema) and of the risk scan (schema only).</summary>
    private sealed record SchemaRequest(string? Question, SchemaCatalog Schema);
}

/// <summary>The "Relay" section of the stand-in's settings.</summary>
internal sealed class RelaySettings
{
    public string Url { get; set; } = string.Empty;

    /// <summary>Emails that sign in as role "member" with no capabilities; every other account is an owner.</summary>
    public string[] MemberEmails { get; set; } = [];

    /// <summary>Model calls an unpaid trial account may make.</summary>
    public int TrialQuota { get; set; }

    public int TrialDays { get; set; }

    public int TokenLifetimeMinutes { get; set; }
}
