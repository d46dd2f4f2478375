namespace WelreZo.Core.Cloud;

/// <summary>What the app shows of the cloud session.</summary>
public sealed record SessionInfo(
    bool SignedIn,
    string? Email,
    string? Plan,
    bool QuotaExhausted,
    int? QuotaUsed,
    int? QuotaLimit,
    DateTimeOffset? TrialEndsAtUtc,
    DateTimeOffset? RenewsAtUtc,
    string? Role,
    IReadOnlyList<string>? Capabilities,
    bool CancelAtPeriodEnd);

/// <summary>Where to send the browser to start OAuth, and the state it comes back with.</summary>
public sealed record OAuthStartInfo(string AuthorizeUrl, string State);

/// <summary>A cloud sign-in or session failure; RequiresLogin when the person must sign in again.</summary>
public sealed class CloudSessionException : Exception
{
    public CloudSessionException(string message, bool requiresLogin = false) : base(message) => RequiresLogin = requiresLogin;

    public bool RequiresLogin { get; }
}
