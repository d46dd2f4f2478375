/*
 * Sends the model's generation, table routing, verification, connectivity test and schema risk
 * scan to the cloud relay as authorized HTTP calls. Every call goes through SendAsync, which
 * fetches an access token from the session and sends an optional JSON body. It turns an
 * unreachable relay into an LlmRequestException and a refusing one into the failure RelayWire
 * builds, then reads the typed answer.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelreZo.Core.Annotations;
using WelreZo.Core.Cloud;
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;

namespace WelreZo.Infrastructure.Cloud;

/// <summary>
/// The model through the cloud relay: generation, routing, verification and the risk scan, each with the
/// signed-in session's bearer token. The credentials argument is not used for authentication (the endpoints
/// always pass <see cref="LlmCredentials.None"/>).
/// </summary>
public sealed class CloudLlmProvider : ILlmProvider, ICloudQueryVerifier, ISchemaRiskScanner
{
    private readonly HttpClient _http;
    private readonly ICloudSession _session;

    public CloudLlmProvider(HttpClient http, ICloudSession session)
    {
        _http = http;
        _session = session;
    }

    public LlmProviderKind Kind => LlmProviderKind.Cloud;

    public Task<SqlGenerationResult> GenerateSqlAsync(SqlGenerationRequest request, LlmCredentials credentials, CancellationToken ct = default) =>
        SendAsync<SqlGenerationResult>(HttpMethod.Post, "v1/llm/generate", request, ct);

    /// <summary>Reports a refused or unreachable relay as a failed check rather than throwing.</summary>
    public async Task<LlmConnectivity> TestAsync(LlmCredentials credentials, CancellationToken ct = default)
    {
        try
        {
            // A GET to the test path; the null body argument means no request content is sent.
            return await SendAsync<LlmConnectivity>(HttpMethod.Get, "v1/llm/test", null, ct);
        }
        catch (Exception ex) when (ex is CloudSessionException or LlmRequestException)
        {
            // Only session and relay failures become a failed check; cancellation and JSON read
            // errors still throw.
            return new LlmConnectivity(false, ex.Message);
        }
    }

    public Task<TableRouteResult> SelectTablesAsync(
        string question,
        IReadOnlyList<TableRouteCandidate> candidates,
        int maxTables,
        LlmCredentials credentials,
        CancellationToken ct = default) =>
        SendAsync<TableRouteResult>(HttpMethod.Post, "v1/llm/route", new { question, candidates, maxTables }, ct);

    public async Task<bool> VerifyAsync(
        string question,
        SchemaCatalog schema,
        string dialect,
        string language,
        int rowLimit,
        CancellationToken ct = default) =>
        (await SendAsync<VerifyAnswer>(HttpMethod.Post, "v1/llm/verify",
            new { question, schema, dialect, language, rowLimit }, ct)).Passed;

    /// <summary>The relay's raw flags are pinned to the catalog's real columns; its usage is kept.</summary>
    public async Task<SchemaScanResult> ScanSchemaRisksAsync(SchemaCatalog catalog, LlmCredentials credentials, string? language = null, CancellationToken ct = default)
    {
        var answer = await SendAsync<ScanAnswer>(HttpMethod.Post, "v1/llm/scan", new { schema = catalog, language }, ct);
        // The resolved flags replace the raw ones, and the usage is passed on unchanged.
        return new SchemaScanResult(ColumnRiskFlagResolver.Resolve(answer.Flags, catalog), answer.Usage);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The token comes first, so a missing session throws CloudSessionException before any
        // request is made, and an expired token is renewed here.
        var token = await _session.GetAccessTokenAsync(ct);
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body);

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is translated; a cancelled or timed-out send propagates as
            // it is.
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmRequestException($"Bulut hizmetine ulaşılamadı: {ex.Message}");
        }

        using (response)
        {
            // RelayWire returns the exception rather than throwing it, hence the throw here.
            if (!response.IsSuccessStatusCode)
                throw await RelayWire.ToLlmFailureAsync(response, ct);
            // A body of JSON null deserializes to null and is reported together with the
            // response's status code.
            return await response.Content.ReadFromJsonAsync<T>(ct)
                ?? throw new LlmRequestException("Bulut hizmeti boş yanıt verdi.", response.StatusCode);
        }
    }

    /// <summary>
    /// Private shapes of the relay's verify and scan answers; only these properties are read.
    /// </summary>
    private sealed record VerifyAnswer(bool Passed);

    private sealed record ScanAnswer(IReadOnlyList<RawColumnRiskFlag> Flags, LlmUsage? Usage);
}
