// Plain stand-in for the maker's cloud relay (sign-in, plan/quota, model): its accounts, tokens, OAuth codes and
// quota, all in memory and gone when it stops.
using System.Security.Cryptography;
using WelreZo.Core.Cloud;
using WelreZo.Core.Llm;

namespace CloudRelay;

/// <summary>
/// Accounts by email with a password hash, expiring access tokens with single-use refresh tokens, the OAuth round
/// trip for google and github, and the trial quota every model call counts against. Nothing here makes an
/// account paid.
/// </summary>
internal sealed class RelayAccounts(RelaySettings settings)
{
    private const string TrialPlan = "trial";

    private static readonly string[] OwnerCapabilities =
        [CapabilityIds.ConnectionsManage, CapabilityIds.SqlView, CapabilityIds.SqlExecute, CapabilityIds.SchemaExplore];

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Grant> _byAccess = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Grant> _byRefresh = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Provider, string RedirectUri)> _oauthStates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Provider, string State, string RedirectUri)> _oauthCodes = new(StringComparer.Ordinal);
    private int _telemetryEvents;

    public IResult Register(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return Fail(400, "invalid_request", "E-posta ve şifre gereklidir.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(password, salt);
        lock (_gate)
        {
            if (_accounts.ContainsKey(email.Trim()))
                return Fail(409, "account_exists", "Bu e-posta adresiyle bir hesap zaten var.");
            var account = NewAccount(email.Trim());
            account.Salt = salt;
            account.PasswordHash = hash;
            return Results.Ok(Issue(account));
        }
    }

    public IResult Login(string? email, string? password)
    {
        lock (_gate)
        {
            // An OAuth account has no password, so it cannot sign in with one.
            if (email is not null && password is not null
                && _accounts.TryGetValue(email.Trim(), out var account)
                && account is { Salt: { } salt, PasswordHash: { } hash }
                && CryptographicOperations.FixedTimeEquals(hash, Hash(password, salt)))
            {
                return Results.Ok(Issue(account));
            }
            return Fail(401, "invalid_credentials", "E-posta veya şifre hatalı.");
        }
    }

    /// <summary>A refresh token works once: the old pair is dropped and a new one issued.</summary>
    public IResult Refresh(string? refreshToken)
    {
        lock (_gate)
        {
            if (refreshToken is null || !_byRefresh.Remove(refreshToken, out var session))
                return Fail(401, "invalid_refresh_token", "Oturum yenilenemedi; lütfen yeniden giriş yapın.");
            _byAccess.Remove(session.AccessToken);
            return Results.Ok(Issue(session.Account));
        }
    }

    public IResult Logout(string? accessToken, string? refreshToken)
    {
        lock (_gate)
        {
            // Found by either token, so a session whose access token has expired still ends.
            if ((accessToken is not null && _byAccess.TryGetValue(accessToken, out var session))
                || (refreshToken is not null && _byRefresh.TryGetValue(refreshToken, out session)))
            {
                _byAccess.Remove(session.AccessToken);
                _byRefresh.Remove(session.RefreshToken);
            }
            return Results.NoContent();
        }
    }

    public IResult Session(string? accessToken)
    {
        lock (_gate)
        {
            return Authenticate(accessToken) is { } account ? Results.Ok(View(account)) : Unauthorized();
        }
    }

    public IResult StartOAuth(string provider, string? redirectUri, string authorizeEndpoint)
    {
        if (provider is not ("google" or "github"))
            return Fail(400, "unsupported_provider", "Desteklenmeyen OAuth sağlayıcısı.");
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
            return Fail(400, "invalid_redirect_uri", "Geçersiz yönlendirme adresi.");
        var state = NewToken();
        lock (_gate)
        {
            _oauthStates[state] = (provider, redirectUri!);
        }
        return Results.Ok(new OAuthStartInfo($"{authorizeEndpoint}?state={Uri.EscapeDataString(state)}", state));
    }

    /// <summary>The stand-in's authorize page: it asks nothing and sends the browser straight back with a one-time code.</summary>
    public IResult Authorize(string provider, string state)
    {
        lock (_gate)
        {
            if (!_oauthStates.Remove(state, out var pending) || pending.Provider != provider)
                return Fail(400, "invalid_state", "OAuth isteği bulunamadı ya da süresi doldu.");
            var code = NewToken();
            _oauthCodes[code] = (provider, state, pending.RedirectUri);
            var separator = pending.RedirectUri.Contains('?') ? '&' : '?';
            return Results.Redirect(
                $"{pending.RedirectUri}{separator}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        }
    }

    /// <summary>Signs in the provider's account (one per provider here), creating it on first use.</summary>
    public IResult CompleteOAuth(string provider, string? code, string? state, string? redirectUri)
    {
        lock (_gate)
        {
            if (code is null || !_oauthCodes.Remove(code, out var issued)
                || issued.Provider != provider || issued.State != state || issued.RedirectUri != redirectUri)
            {
                return Fail(400, "invalid_code", "OAuth girişi tamamlanamadı; lütfen yeniden deneyin.");
            }
            var email = $"{provider}.user@example.com";
            var account = _accounts.TryGetValue(email, out var existing) ? existing : NewAccount(email);
            return Results.Ok(Issue(account));
        }
    }

    public IResult TestModel(string? accessToken)
    {
        lock (_gate)
        {
            return Authenticate(accessToken) is null
                ? Unauthorized()
                : Results.Ok(new LlmConnectivity(true, "Bulut modeli yanıt veriyor."));
        }
    }

    /// <summary>One model call: a signed-in account within its quota gets the computed answer and one request counted.</summary>
    public IResult ModelCall(string? accessToken, Func<object> answer)
    {
        lock (_gate)
        {
            if (Authenticate(accessToken) is not { } account)
                return Unauthorized();
            if (account.QuotaUsed >= settings.TrialQuota)
            {
                return Results.Json(new
                {
                    code = QuotaExceededException.QuotaWireCode,
                    message = "Deneme planınızın istek hakkı doldu.",
                    plan = TrialPlan,
                    limit = settings.TrialQuota,
                    used = account.QuotaUsed,
                }, statusCode: 402);
            }
            account.QuotaUsed++;
        }
        return Results.Ok(answer());
    }

    public int CountTelemetryEvent() => Interlocked.Increment(ref _telemetryEvents);

    public int TelemetryEvents => Volatile.Read(ref _telemetryEvents);

    private Account NewAccount(string email)
    {
        var member = settings.MemberEmails.Contains(email, StringComparer.OrdinalIgnoreCase);
        var account = new Account
        {
            UserId = Guid.NewGuid(),
            OrgId = Guid.NewGuid(),
            Email = email,
            TrialEndsAtUtc = DateTimeOffset.UtcNow.AddDays(settings.TrialDays),
            Role = member ? "member" : "owner",
            Capabilities = member ? [] : OwnerCapabilities,
        };
        _accounts[email] = account;
        return account;
    }

    private object Issue(Account account)
    {
        var session = new Grant(account, NewToken(), NewToken(),
            DateTimeOffset.UtcNow.AddMinutes(settings.TokenLifetimeMinutes));
        _byAccess[session.AccessToken] = session;
        _byRefresh[session.RefreshToken] = session;
        return new
        {
            accessToken = session.AccessToken,
            refreshToken = session.RefreshToken,
            expiresAtUtc = session.ExpiresAtUtc,
            account = View(account),
        };
    }

    private Account? Authenticate(string? accessToken) =>
        accessToken is not null && _byAccess.TryGetValue(accessToken, out var session)
            && session.ExpiresAtUtc > DateTimeOffset.UtcNow
            ? session.Account
            : null;

    private object View(Account account) => new
    {
        userId = account.UserId,
        orgId = account.OrgId,
        email = account.Email,
        plan = TrialPlan,
        quotaUsed = account.QuotaUsed,
        quotaLimit = settings.TrialQuota,
        trialEndsAtUtc = account.TrialEndsAtUtc,
        renewsAtUtc = (DateTimeOffset?)null,
        cancelAtPeriodEnd = false,
        role = account.Role,
        capabilities = account.Capabilities,
    };

    private static IResult Unauthorized() =>
        Fail(401, "unauthorized", "Oturumunuz geçersiz ya da süresi dolmuş; lütfen yeniden giriş yapın.");

    private static IResult Fail(int status, string code, string message) =>
        Results.Json(new { code, message }, statusCode: status);

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private sealed class Account
    {
        public required Guid UserId { get; init; }
        public required Guid OrgId { get; init; }
        public required string Email { get; init; }
        public byte[]? Salt { get; set; }
        public byte[]? PasswordHash { get; set; }
        public required DateTimeOffset TrialEndsAtUtc { get; init; }
        public required string Role { get; init; }
        public required string[] Capabilities { get; init; }
        public int QuotaUsed { get; set; }
    }

    private sealed record Grant(Account Account, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAtUtc);
}
