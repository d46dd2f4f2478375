namespace WelreZo.Core.Llm;

/// Thrown when a request is rejected because the tenant has hit a plan or
/// pipeline limit. A clean rejection with a machine-readable <see cref="Code"/>
/// and a human-readable <see cref="Exception.Message"/>.
///
/// HTTP status is deliberately the CALLER's mapping decision, not baked in here.
public sealed class QuotaExceededException : Exception
{
    public const string QuotaWireCode = "quota_exceeded";
    public const string CanceledWireCode = "subscription_canceled";

    /// <summary>
    /// Plan, limit and used may each be null when the cap is not numeric or the plan is unknown.
    /// </summary>
    public QuotaExceededException(
        string message,
        string? plan,
        int? limit,
        int? used,
        string? code = null) : base(message)
    {
        Plan = plan;
        Limit = limit;
        Used = used;
        // Null, empty or whitespace codes fall back to quota_exceeded, so Code is never blank;
        // pass CanceledWireCode for a canceled subscription.
        Code = string.IsNullOrWhiteSpace(code) ? QuotaWireCode : code;
    }

    /// Machine wire code. Defaults to <c>quota_exceeded</c>.
    public string Code { get; }

    /// The plan the limit came from (e.g. "trial"), when known.
    public string? Plan { get; }

    /// The limit that was hit, when the cap is numeric.
    public int? Limit { get; }

    /// The count that tripped it, when numeric.
    public int? Used { get; }
}
