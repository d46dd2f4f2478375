/*
 * Maps cloud account endpoints that are not behind the schema-explore capability. Register and
 * login check the email and password first, then turn a CloudSessionException into 400 for
 * register and 401 for login. The OAuth start endpoint builds a loopback callback URI, asks the
 * session to start the flow, records the returned state as pending for that provider, and opens
 * the browser. The callback accepts a request only if the pending state can be consumed, then
 * completes the exchange with the same callback URI. It answers with an HTML outcome page instead
 * of JSON.
 */
using WelreZo.Api.Utils;
using WelreZo.Api.Security;
using WelreZo.Core.Cloud;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// Cloud account endpoints: register, login, logout, session, reachability
/// and the OAuth start/callback flow.
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Limits checked by Validate, so oversized input gets a 400 before the session is called.
    /// </summary>
    private const int MaxEmailLength = 254;
    private const int MaxPasswordLength = 1024;

    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/auth/register", async (
            CloudAuthRequest req, ICloudSession session, CancellationToken ct) =>
        {
            var invalid = Validate(req);
            if (invalid is not null) return invalid;
            try
            {
                return ApiResults.Ok(await session.RegisterAsync(req.Email, req.Password, ct));
            }
            catch (CloudSessionException ex)
            {
                return ApiResults.Fail(StatusCodes.Status400BadRequest, ex.Message);
            }
        });

        app.MapPost("/api/auth/login", async (
            CloudAuthRequest req, ICloudSession session, CancellationToken ct) =>
        {
            var invalid = Validate(req);
            if (invalid is not null) return invalid;
            try
            {
                return ApiResults.Ok(await session.LoginAsync(req.Email, req.Password, ct));
            }
            catch (CloudSessionException ex)
            {
                return ApiResults.Fail(StatusCodes.Status401Unauthorized, ex.Message);
            }
        });

        app.MapPost("/api/auth/logout", async (ICloudSession session, CancellationToken ct) =>
        {
            await session.LogoutAsync(ct);
            // Returns a fixed SessionInfo filled with false and null values instead of asking the
            // session for its state after logout.
            return ApiResults.Ok(new SessionInfo(false, null, null, false, null, null,
                null, null, null, null, false));
        });

        app.MapGet("/api/session", async (ICloudSession session, CancellationToken ct) =>
            ApiResults.Ok(await session.GetSessionAsync(ct)));

        // Cloud reachability probe.
        app.MapGet("/api/cloud-status", async (ICloudReachability cloud, CancellationToken ct) =>
            ApiResults.Ok(new CloudStatusInfo(await cloud.PingAsync(ct))));

        app.MapPost("/api/auth/oauth/{provider}/start", async (
            string provider, LoopbackServerOptions loopback, ICloudSession session,
            OAuthPendingStateStore pending, CancellationToken ct) =>
        {
            if (!IsSupportedOAuthProvider(provider))
                return ApiResults.Fail(StatusCodes.Status400BadRequest,
                    "Desteklenmeyen OAuth sağlayıcısı.");
            try
            {
                // The trailing '/' is trimmed so that a base URL ending in a slash does not
                // produce a double slash. The callback handler builds this URI the same way, and
                // the two must match.
                var callbackUri = $"{loopback.BaseUrl.TrimEnd('/')}" +
                                  $"/api/auth/oauth/{provider}/callback";
                var start = await session.StartOAuthAsync(provider, callbackUri, ct);
                // The state is recorded before the browser opens, so the callback can check it
                // with TryConsume.
                pending.Set(provider, start.State);
                // Open the browser only after the flow started successfully.
                BrowserLauncher.Open(start.AuthorizeUrl);
                // Opened is always true here, because any exception from BrowserLauncher.Open is
                // not caught by this handler.
                return ApiResults.Ok(new OAuthStartResult(start.AuthorizeUrl, Opened: true));
            }
            catch (CloudSessionException ex)
            {
                return ApiResults.Fail(StatusCodes.Status400BadRequest, ex.Message);
            }
        });

        // Identity-provider redirect target: consumes the pending state and
        // completes the code exchange.
        app.MapGet("/api/auth/oauth/{provider}/callback", async (
            string provider, string? code, string? state,
            LoopbackServerOptions loopback, ICloudSession session,
            OAuthPendingStateStore pending, CancellationToken ct) =>
        {
            // TryConsume runs last because of short-circuit evaluation, so a request with an
            // unknown provider or a missing code or state leaves the pending state in place.
            if (!IsSupportedOAuthProvider(provider) || string.IsNullOrWhiteSpace(code) ||
                string.IsNullOrWhiteSpace(state) || !pending.TryConsume(provider, state))
            {
                return OAuthCallbackPage.Failure();
            }
            try
            {
                var callbackUri = $"{loopback.BaseUrl.TrimEnd('/')}" +
                                  $"/api/auth/oauth/{provider}/callback";
                await session.CompleteOAuthAsync(provider, code, state, callbackUri, ct);
                return OAuthCallbackPage.Success();
            }
            catch (CloudSessionException)
            {
                // Only CloudSessionException is turned into the failure page; any other exception
                // propagates.
                return OAuthCallbackPage.Failure();
            }
        });

        return app;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Google" is rejected.
    /// </summary>
    private static bool IsSupportedOAuthProvider(string provider) =>
        provider is "google" or "github";

    /// <summary>
    /// Returns an error result, or null when the input is acceptable. Whitespace-only values count
    /// as missing, and the length limits apply to the untrimmed strings.
    /// </summary>
    private static IResult? Validate(CloudAuthRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
        {
            return ApiResults.Fail(StatusCodes.Status400BadRequest,
                "E-posta ve şifre gereklidir.");
        }
        if (req.Email.Length > MaxEmailLength || req.Password.Length > MaxPasswordLength)
        {
            return ApiResults.Fail(StatusCodes.Status400BadRequest,
                "E-posta veya şifre çok uzun.");
        }
        return null;
    }
}
