using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WelreZo.Core.Cloud;
using WelreZo.Core.Llm;

namespace WelreZo.Infrastructure.Cloud;

/// <summary>A session as the relay hands it out on register, login, OAuth completion and refresh.</summary>
internal sealed record RelaySession(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAtUtc, RelayAccount Account);

/// <summary>The account part of a relay session: identity, plan, quota and role.</summary>
internal sealed record RelayAccount(
    Guid UserId,
    Guid OrgId,
    string Email,
    string? Plan,
    int? QuotaUsed,
    int? QuotaLimit,
    DateTimeOffset? TrialEndsAtUtc,
    DateTimeOffset? RenewsAtUtc,
    bool CancelAtPeriodEnd,
    string? Role,
    IReadOnlyList<string>? Capabilities);

/// <summary>The relay's failure body; Code is its machine wire code (quota_exceeded, cost_cap_exceeded, …).</summary>
internal sealed record RelayError(string? Code, string? Message, string? Plan, int? Limit, int? Used, string? Scope);

internal static class RelayWire
{
    /// <summary>Reads the relay's failure body, or null when it sent none that parses.</summary>
    public static async Task<RelayError?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<RelayError>(ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The failure mapping shared by every model call: 402 is a quota rejection, the cost-cap code a cost-cap
    /// rejection, 401 a session that needs a new sign-in, anything else a request failure with its status.
    /// </summary>
    public static async Task<Exception> ToLlmFailureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var error = await ReadErrorAsync(response, ct);
        var message = string.IsNullOrWhiteSpace(error?.Message)
            ? $"Bulut hizmeti isteği yanıtlayamadı (HTTP {(int)response.StatusCode})."
            : error.Message;

        if (response.StatusCode == HttpStatusCode.PaymentRequired)
            return new QuotaExceededException(message, error?.Plan, error?.Limit, error?.Used, error?.Code);
        if (error?.Code == LlmCostCapException.WireCode)
            return new LlmCostCapException(message, error.Scope ?? string.Empty);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new CloudSessionException(message, requiresLogin: true);
        return new LlmRequestException(message, response.StatusCode);
    }
}
