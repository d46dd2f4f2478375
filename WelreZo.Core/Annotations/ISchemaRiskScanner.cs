/*
 * Declares an LLM-credentialed scan of a schema catalog for risky columns, optionally in a given
 * language.
 */
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;

namespace WelreZo.Core.Annotations;

public interface ISchemaRiskScanner
{
    Task<SchemaScanResult> ScanSchemaRisksAsync(SchemaCatalog catalog, LlmCredentials credentials, string? language = null, CancellationToken ct = default);
}
