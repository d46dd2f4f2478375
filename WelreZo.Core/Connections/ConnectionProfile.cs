using WelreZo.Core.Querying;

namespace WelreZo.Core.Connections;

/// <summary>Persisted connection definition, including the connection string used to connect.</summary>
public sealed record ConnectionProfile
{
    /// <summary>
    /// Records compare by value, so two profiles with the same Id but a different RowLimit or
    /// timeout are not equal.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required DatabaseEngine Engine { get; init; }
    /// <summary>
    /// Unlike ConnectionDetails, this is the raw string and may include a password.
    /// </summary>
    public required string ConnectionString { get; init; }

    /// <summary>Max rows fetched for a result grid / preview. Default 5 000.</summary>
    public int RowLimit { get; init; } = QueryLimits.DefaultMaxRows;

    /// <summary>Per-connection query/connect timeout. Default 30 s.</summary>
    public int TimeoutSeconds { get; init; } = QueryLimits.DefaultTimeoutSeconds;
}

/// <summary>Whether an import may proceed and why it was refused if not.</summary>
/// <param name="Target">What the connection string points at; null when it could not be parsed.</param>
public sealed record ImportInspection(bool Allowed, string? RejectReason, ImportTarget? Target);

/// <summary>What an import is about to write into.</summary>
public sealed record ImportTarget(string? Engine, string? Host, string? Database);
