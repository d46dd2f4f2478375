namespace WelreZo.Core.Querying;

/// <summary>
/// Produced by <see cref="ISqlSafetyGuard.Validate"/>. <c>Reason</c> is non-null only when
/// <c>IsAllowed</c> is false.
/// </summary>
public sealed record SqlSafetyResult(bool IsAllowed, string? Reason)
{
    /// <summary>A passing verdict (Reason is null).</summary>
    public static SqlSafetyResult Allow() => new(IsAllowed: true, Reason: null);

    /// <summary>A rejecting verdict carrying the human-readable reason.</summary>
    public static SqlSafetyResult Reject(string reason) => new(IsAllowed: false, Reason: reason);
}
