namespace WelreZo.Core.Llm;

/// <summary>
/// LLM-inferred chart hint for a query result, part of <see cref="SqlGenerationResult"/>. <c>Kind</c> is the
/// chart type; for <see cref="ChartKind.Table"/> the column names are <c>null</c>.
/// </summary>
/// <param name="Kind">Inferred chart type.</param>
/// <param name="LabelColumn">Column to chart as the label, or null.</param>
/// <param name="ValueColumn">Column to chart as the value, or null.</param>
public sealed record ChartSpec(
    ChartKind Kind,
    string? LabelColumn = null,
    string? ValueColumn = null)
{
    /// <summary>Returns the default table-chart hint (no label/value columns).</summary>
    public static ChartSpec Table { get; } = new(ChartKind.Table);
}
