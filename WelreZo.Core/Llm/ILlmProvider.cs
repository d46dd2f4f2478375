using WelreZo.Core.Schema;

namespace WelreZo.Core.Llm;

public interface ILlmProvider
{
    LlmProviderKind Kind { get; }
    /// <summary>
    /// Each call takes the credentials explicitly instead of holding them on the provider.
    /// </summary>
    Task<SqlGenerationResult> GenerateSqlAsync(
        SqlGenerationRequest request,
        LlmCredentials credentials,
        CancellationToken ct = default);
    /// <summary>
    /// Checks connectivity with the given credentials and reports the outcome as LlmConnectivity.
    /// </summary>
    Task<LlmConnectivity> TestAsync(LlmCredentials credentials, CancellationToken ct = default);

    /// <summary>
    /// Ask the LLM which tables in <paramref name="candidates"/> are needed to answer
    /// <paramref name="question"/>, picking at most <paramref name="maxTables"/>.
    /// </summary>
    Task<TableRouteResult> SelectTablesAsync(
        string question,
        IReadOnlyList<TableRouteCandidate> candidates,
        int maxTables,
        LlmCredentials credentials,
        CancellationToken ct = default);
}
