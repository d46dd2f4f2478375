using WelreZo.Core.Schema;

namespace WelreZo.Core.Llm;

/// <summary>What the model is asked to turn into SQL; PriorAttempt is set for a repair.</summary>
public sealed record SqlGenerationRequest
{
    public required string Question { get; init; }
    public required SchemaCatalog Schema { get; init; }
    public required string Dialect { get; init; }
    public int RowLimit { get; init; }
    public string? Language { get; init; }
    public SqlRepairContext? PriorAttempt { get; init; }
}

/// <summary>The SQL that failed and the error it failed with.</summary>
public sealed record SqlRepairContext(string FailedSql, string Error);

/// <summary>The model's answer: the SQL, whether the question is answerable, the chart hint and usage.</summary>
public sealed record SqlGenerationResult(
    string Sql,
    bool Answerable,
    ChartSpec? Chart = null,
    LlmUsage? Usage = null);

/// <summary>The router's pick of qualified table names.</summary>
public sealed record TableRouteResult(IReadOnlyList<string> Tables);

/// <summary>Token counts of one model call.</summary>
public sealed record LlmUsage(int InputTokens, int OutputTokens);
