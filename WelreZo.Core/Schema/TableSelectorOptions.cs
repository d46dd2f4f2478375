namespace WelreZo.Core.Schema;

/// <summary>
/// Tunable knobs for the TableSelector pass.
/// </summary>
public sealed record TableSelectorOptions
{
    /// <summary>
    /// Schema size at or below which the selection round is skipped.
    /// </summary>
    public int SmallSchemaThreshold { get; init; } = 30;

    /// <summary>
    /// Soft cap on total tables after the base selection.
    /// </summary>
    public int MaxBaseTables { get; init; } = 12;

    /// <summary>
    /// Hard cap on total tables after all enrichment.
    /// </summary>
    public int FinalCap { get; init; } = 25;

    /// <summary>
    /// Max tables the router is asked to pick from in one call.
    /// </summary>
    public int RouterInputLimit { get; init; } = 200;
}
