namespace WelreZo.Core.Llm;

/// <summary>
/// One router-candidate table for comment-aware routing, with its Columns and References so the LLM
/// routes on the actual data shape instead of a comment-only signal.
/// </summary>
/// <param name="QualifiedName">The table's <c>schema.table</c>.</param>
/// <param name="Comment">The table comment.</param>
/// <param name="Columns">Column names, primary keys marked, or null.</param>
/// <param name="References">The <c>schema.table</c> of each table its foreign keys reference, or null.</param>
public sealed record TableRouteCandidate(
    string QualifiedName,
    string Comment,
    IReadOnlyList<string>? Columns = null,
    IReadOnlyList<string>? References = null);
