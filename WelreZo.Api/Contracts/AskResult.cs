/*
 * Bundles one ask outcome: generated SQL, an optional result or error, a repaired flag, and
 * optional selection details.
 */
using WelreZo.Core.Llm;
using WelreZo.Core.Querying;

namespace WelreZo.Api.Contracts;

public sealed record AskResult(
    SqlGenerationResult Generation,
    QueryResult? Result,
    string? Error,
    bool Repaired,
    TableSelectionInfo? Selection = null,
    IReadOnlyList<UsedColumnFlag>? UsedUnconfirmedFlags = null,
    string? QueryId = null);
