using WelreZo.Core.Schema;

namespace WelreZo.Core.Cloud;

/// <summary>
/// Verifies a question against the schema without producing SQL.
/// </summary>
public interface ICloudQueryVerifier
{
    /// <summary>
    /// Returns only pass or fail; no SQL is ever produced here.
    /// </summary>
    Task<bool> VerifyAsync(
        string question,
        SchemaCatalog schema,
        string dialect,
        string language,
        int rowLimit,
        CancellationToken ct = default);
}
