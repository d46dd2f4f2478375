using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelreZo.Core.Cloud;

namespace WelreZo.Infrastructure.Cloud;

/// <summary>
/// The cloud session over HTTP to the relay (its base address is the setting Cloud:BaseUrl). Every sign-in saves
/// the session the relay returns in the <see cref="ICloudTokenStore"/>; access tokens are renewed with the
/// refresh token when they have expired.
/// </summary>
public sealed class CloudSessionClient : ICloudSession
{
    private static readonly SessionInfo SignedOut = new(false, null, null, false, null, null, null, null, null, null, false);

    /// <summary>A token this close to its expiry is renewed before use, so it cannot lapse on the way.</summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly ICloudTokenStore _store;

    /// <summary>
    /// One renewal at a time: the relay's refresh tokens are single-use, so two callers renewing together would
    /// make the second one fail.
    /// </summary>
    private readonly SemaphoreSlim _renewGate = new(1, 1);

    public CloudSessionClient(HttpClient http, ICloudTokenStore store)
    {
        _http = http;
        _store = store;
    }

    public Task<SessionInfo> RegisterAsync(string email, string password, CancellationToken cancellationToken) =>
        SignInAsync("v1/auth/register", new { email, password }, cancellationToken);

    public Task<SessionInfo> LoginAsync(string email, string password, CancellationToken cancellationToken) =>
        SignInAsync("v1/auth/login", new { email, password }, cancellationToken);

    public async Task<OAuthStartInfo> StartOAuthAsync(string provider, string redirectUri, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post,
            $"v1/auth/oauth/{Uri.EscapeDataString(provider)}/start", new { redirectUri }, null, cancellationToken);
        await EnsureSuccessAsync(response, false, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<OAuthStartInfo>(cancellationToken))!;
    }

    public Task<SessionInfo> CompleteOAuthAsync(string provider, string code, string state, string redirectUri, CancellationToken cancellationToken) =>
        SignInAsync($"v1/auth/oauth/{Uri.EscapeDataString(provider)}/complete", new { code, state, redirectUri }, cancellationToken);

    /// <summary>Tells the relay, then clears the store; an unreachable relay does not keep the session on disk.</summary>
    public async Task LogoutAsync(CancellationToken cancellationToken)
    {
        var state = await _store.LoadAsync(cancellationToken);
        if (state is not null)
        {
            try
            {
                using var _ = await SendAsync(HttpMethod.Post, "v1/auth/logout",
                    new { state.RefreshToken }, state.AccessToken, cancellationToken);
            }
            catch (CloudSessionException)
            {
                // The relay's tokens then simply expire there.
            }
        }
        await _store.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// The stored session refreshed from the relay (quota, plan, role). A session the relay no longer accepts
    /// reads as signed out; an unreachable relay leaves the stored values as last verified.
    /// </summary>
    public async Task<SessionInfo> GetSessionAsync(CancellationToken cancellationToken)
    {
        var state = await _store.LoadAsync(cancellationToken);
        if (state is null)
            return SignedOut;

        try
        {
            var token = await GetAccessTokenAsync(cancellationToken);
            using var response = await SendAsync(HttpMethod.Get, "v1/auth/session", null, token, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return SignedOut;
            await EnsureSuccessAsync(response, false, cancellationToken);
            var account = await response.Content.ReadFromJsonAsync<RelayAccount>(cancellationToken);
            // Reloaded, since GetAccessTokenAsync may have saved a renewed token meanwhile.
            state = Apply(await _store.LoadAsync(cancellationToken) ?? state, account!);
            await _store.SaveAsync(state, cancellationToken);
        }
        catch (CloudSessionException ex) when (ex.RequiresLogin)
        {
            return SignedOut;
        }
        catch (CloudSessionException)
        {
            // Relay unreachable or failing: the stored session stands.
        }
        return ToInfo(state);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var state = await _store.LoadAsync(cancellationToken);
        if (state is not null && state.ExpiresAtUtc - ExpirySkew > DateTimeOffset.UtcNow)
            return state.AccessToken;

        await _renewGate.WaitAsync(cancellationToken);
        try
        {
            // Read again: another caller may have renewed while this one waited.
            state = await _store.LoadAsync(cancellationToken);
            if (state is null)
                throw new CloudSessionException("Bulut oturumu yok; lütfen giriş yapın.", requiresLogin: true);
            if (state.ExpiresAtUtc - ExpirySkew > DateTimeOffset.UtcNow)
                return state.AccessToken;
            if (string.IsNullOrEmpty(state.RefreshToken))
                throw new CloudSessionException("Oturumun süresi doldu; lütfen yeniden giriş yapın.", requiresLogin: true);

            using var response = await SendAsync(HttpMethod.Post, "v1/auth/refresh",
                new { state.RefreshToken }, null, cancellationToken);
            await EnsureSuccessAsync(response, true, cancellationToken);
            var renewed = ToState((await response.Content.ReadFromJsonAsync<RelaySession>(cancellationToken))!, state.DeviceId);
            await _store.SaveAsync(renewed, cancellationToken);
            return renewed.AccessToken;
        }
        finally
        {
            _renewGate.Release();
        }
    }

    private async Task<SessionInfo> SignInAsync(string path, object body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, null, ct);
        await EnsureSuccessAsync(response, false, ct);
        var session = await response.Content.ReadFromJsonAsync<RelaySession>(ct);
        // The device id belongs to this machine, so it survives a change of account.
        var state = ToState(session!, (await _store.LoadAsync(ct))?.DeviceId);
        await _store.SaveAsync(state, ct);
        return ToInfo(state);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            return await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new CloudSessionException($"Bulut hizmetine ulaşılamadı: {ex.Message}");
        }
    }

    /// <summary>A refusal by the relay becomes a CloudSessionException carrying the relay's message.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, bool requiresLogin, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;
        var error = await RelayWire.ReadErrorAsync(response, ct);
        throw new CloudSessionException(
            error?.Message ?? $"Bulut hizmeti isteği reddetti (HTTP {(int)response.StatusCode}).", requiresLogin);
    }

    private static CloudSessionState ToState(RelaySession session, Guid? deviceId) =>
        Apply(new CloudSessionState
        {
            AccessToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            ExpiresAtUtc = session.ExpiresAtUtc,
            DeviceId = deviceId,
        }, session.Account);

    private static CloudSessionState Apply(CloudSessionState state, RelayAccount account) => state with
    {
        LastVerifiedAtUtc = DateTimeOffset.UtcNow,
        Email = account.Email,
        Plan = account.Plan,
        QuotaUsed = account.QuotaUsed,
        QuotaLimit = account.QuotaLimit,
        TrialEndsAtUtc = account.TrialEndsAtUtc,
        RenewsAtUtc = account.RenewsAtUtc,
        CancelAtPeriodEnd = account.CancelAtPeriodEnd,
        Role = account.Role,
        Capabilities = account.Capabilities,
        UserId = account.UserId,
        OrgId = account.OrgId,
    };

    private static SessionInfo ToInfo(CloudSessionState state) => new(
        true,
        state.Email,
        state.Plan,
        state.QuotaUsed is int used && state.QuotaLimit is int limit && used >= limit,
        state.QuotaUsed,
        state.QuotaLimit,
        state.TrialEndsAtUtc,
        state.RenewsAtUtc,
        state.Role,
        state.Capabilities,
        state.CancelAtPeriodEnd);
}
