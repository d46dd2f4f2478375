using WelreZo.Api.Contracts;
using WelreZo.Core.Cloud;
using WelreZo.Core.Llm;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// Maps cloud-LLM / cloud-session failures to typed HTTP results so clients show
/// friendly Turkish messages (and handle cloud login) instead of a generic 502.
/// </summary>
internal static class LlmErrorMapping
{
    /// <summary>
    /// Arm order matters: the first matching type wins, so the specific quota, cost-cap and login
    /// cases must stay above the catch-all. A session failure that does not require login falls
    /// through to 502.
    /// </summary>
    public static IResult ToFailureResult(Exception exception) => exception switch
    {
        QuotaExceededException quota => ApiResults.Fail(402, quota.Message,
            new { code = quota.Code, plan = quota.Plan, limit = quota.Limit, used = quota.Used }),

        LlmCostCapException cap => ApiResults.Fail(503, cap.Message,
            new { code = LlmCostCapException.WireCode, scope = cap.Scope }),

        CloudSessionException session when session.RequiresLogin => ApiResults.Fail(401, session.Message),

        _ => ApiResults.Fail(502, exception.Message)
    };
}
