namespace WelreZo.Core.Llm;

/// <summary>
/// One router-candidate table for Block 37 comment-aware routing (wire shape = Block 22's
/// <c>RouteSchemaRequest.Tables</c> element). Block 57 built the richer metadata: <see cref=
/// "QualifiedName"/> is now the COLUMN-BEARING <c>catalog.schema.table</c> (<c>LlmClient.BuildRouteCandidates</c>
/// joins <c>information_schema.columns</c> + <c>information_schema.tables</c> from the configured source
/// and MERGES any verified <see cref="RejectedRoute"/>s — was bare <c>schema.table</c> from <c>duckdb_tables()</c>),
/// plus this Columns + References so the LLM routes on the actual data shape instead of a comment-only
/// signal. Columns/References are null in the no-source degrade path.
/// </summary>
/// <param name="QualifiedName">Column-bearing <c>catalog.schema.table</c>.</param>
/// <param name="Comment">Sidecar DuckDB table comment.</param>
/// <param name="Columns">Column names from <c>information_schema.columns</c>, or null in degrade.</param>
/// <param name="References">FK references encoded as <c>"srcCol REFERENCES refTable(refCol)"</c>, or null in degrade.</param>
public sealed record TableRouteCandidate(
    string QualifiedName,
    string Comment,
    IReadOnlyList<string>? Columns = null,
    IReadOnlyList<string>? References = null);
