using System.Collections.Generic;
using WelreZo.Core.Llm;

namespace WelreZo.Core.Annotations;

/// <summary>Scan output: flagged columns plus optional model usage.</summary>
public sealed record SchemaScanResult(
    IReadOnlyList<ColumnRiskFlag> Flags,
    LlmUsage? Usage = null)
{
    /// <summary>An empty scan result.</summary>
    public static SchemaScanResult Empty { get; } =
        new(System.Array.Empty<ColumnRiskFlag>());
}
