namespace WelreZo.Core.Llm;

/// Thrown when a request is rejected because a configured USD cost cap would be
/// breached.
///
/// This is a SEPARATE type from <see cref="QuotaExceededException"/> on purpose:
/// the two are different conditions with different wire codes
/// (<c>cost_cap_exceeded</c> vs <c>quota_exceeded</c>).
public sealed class LlmCostCapException : Exception
{
    /// Stable machine wire code, never to be confused with the quota code.
    public const string WireCode = "cost_cap_exceeded";

    /// <summary>
    /// Scope is required, so every rejection names the cap that was binding.
    /// </summary>
    public LlmCostCapException(string message, string scope) : base(message) { Scope = scope; }

    /// The scope whose cap is the binding one.
    public string Scope { get; }
}
