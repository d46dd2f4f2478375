using System.Collections.Generic;

namespace WelreZo.Core.Annotations;

/// <summary>Versioned reviewed metadata for one connected database.</summary>
public sealed record DatabaseReviewState(
    string? SchemaVersion,
    IReadOnlyList<ColumnReviewEntry> Entries)
{
    /// <summary>An empty review state without a schema version.</summary>
    public static DatabaseReviewState Empty { get; } =
        new(null, System.Array.Empty<ColumnReviewEntry>());
}
