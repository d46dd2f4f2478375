namespace WelreZo.Core.Cloud;

/// <summary>On-disk cloud session.</summary>
public sealed record CloudSessionState
{
    /// <summary>The signed session access token.</summary>
    public required string AccessToken { get; init; }

    /// <summary>Refresh token; null when none has been issued.</summary>
    public string? RefreshToken { get; init; }

    /// <summary>Device id; null until one has been assigned.</summary>
    public Guid? DeviceId { get; init; }

    /// <summary>When the access token stops being usable.</summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Last moment the session was verified.</summary>
    public DateTimeOffset LastVerifiedAtUtc { get; init; }

    public string? Plan { get; init; }

    public string? Email { get; init; }

    /// <summary>
    /// Nullable, so a missing count reads as null rather than 0; compare with QuotaLimit only when
    /// both are set.
    /// </summary>
    public int? QuotaUsed { get; init; }

    public int? QuotaLimit { get; init; }

    public DateTimeOffset? TrialEndsAtUtc { get; init; }

    public DateTimeOffset? RenewsAtUtc { get; init; }

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool CancelAtPeriodEnd { get; init; }

    /// <summary>The session's role.</summary>
    public string? Role { get; init; }

    /// <summary>Feature capabilities granted to the role.</summary>
    public IReadOnlyList<string>? Capabilities { get; init; }

    /// <summary>
    /// Nullable, so an absent id stays null rather than Guid.Empty.
    /// </summary>
    public Guid? UserId { get; init; }

    public Guid? OrgId { get; init; }
}
