/*
 * Returns a copy of a schema catalog with confirmed column meanings merged into the column
 * comments. Apply first builds a case-insensitive index that skips blank meanings. It then
 * rebuilds each table and column with record `with` copies, leaving columns without a meaning
 * unchanged. Lookup picks the key to use.
 */
using WelreZo.Core.Schema;

namespace WelreZo.Core.Annotations;

public static class SchemaAnnotationOverlay
{
    /// <summary>
    /// Stamps confirmed column meanings into each matching column's Comment, appending them
    /// to any existing comment. Schema-qualified keys are preferred; table.column keys are
    /// accepted as a fallback for callers that don't track schema names.
    /// </summary>
    public static SchemaCatalog Apply(SchemaCatalog catalog, IReadOnlyDictionary<string, string> meaningsByColumn)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in meaningsByColumn)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Keys that differ only by case collapse into one entry, and the last one in
            // enumeration order wins.
            index[key] = value;
        }

        if (index.Count == 0)
        {
            // When there is nothing to apply, the original catalog instance is returned rather
            // than a copy.
            return catalog;
        }

        var tables = catalog.Tables.Select(table =>
            table with
            {
                Columns = table.Columns.Select(column =>
                {
                    var meaning = Lookup(index, table, column);
                    if (meaning is null)
                    {
                        return column;
                    }

                    // Example: the comment "Order total" with the meaning "gross EUR" becomes
                    // "Order total | gross EUR".
                    var merged = string.IsNullOrWhiteSpace(column.Comment)
                        ? meaning
                        : $"{column.Comment} | {meaning}";

                    return column with { Comment = merged };
                }).ToList()
            }).ToList();

        return catalog with { Tables = tables };
    }

    private static string? Lookup(Dictionary<string, string> index, TableSchema table, ColumnSchema column)
    {
        if (index.TryGetValue($"{table.Schema}.{table.Name}.{column.Name}", out var qualified))
        {
            return qualified;
        }

        return index.TryGetValue($"{table.Name}.{column.Name}", out var simple) ? simple : null;
    }
}
