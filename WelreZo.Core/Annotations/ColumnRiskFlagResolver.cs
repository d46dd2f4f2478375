/*
 * Turns raw column risk flags into flags bound to real catalog columns. Resolve indexes every
 * catalog column by schema.table.column and passes each raw flag to TryMatch, which tries the
 * exact qualified key first and then table and column name alone. Flags that match no column are
 * dropped, as are repeats of a column already resolved. The guess and confidence of each kept flag
 * are normalized.
 */
using WelreZo.Core.Schema;

namespace WelreZo.Core.Annotations;

public static class ColumnRiskFlagResolver
{
    public static IReadOnlyList<ColumnRiskFlag> Resolve(
        IEnumerable<RawColumnRiskFlag> raw,
        SchemaCatalog catalog)
    {
        // Index the snapshot's columns by qualified id so each raw flag pins to a single
        // table + column pair.
        var byQualified = new Dictionary<string, (TableSchema Table, ColumnSchema Column)>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in catalog.Tables)
        {
            foreach (var column in table.Columns)
            {
                // A later column with the same qualified key, ignoring case, overwrites the
                // earlier one in the index.
                byQualified[$"{table.Schema}.{table.Name}.{column.Name}"] = (table, column);
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resolved = new List<ColumnRiskFlag>();

        foreach (var flag in raw)
        {
            if (!TryMatch(byQualified, catalog, flag, out var table, out var column))
            {
                continue;
            }

            var id = $"{table.Schema}.{table.Name}.{column.Name}";
            // Deduplication uses the catalog's own names, so flags that differ only in case, or
            // that reach the same column through the fallback, keep only the first one.
            if (!seen.Add(id))
            {
                continue;
            }

            // A blank guess becomes null. Confidence is clamped, so 1.4 becomes 1 and -0.2 becomes
            // 0.
            var guess = string.IsNullOrWhiteSpace(flag.Guess) ? null : flag.Guess.Trim();
            resolved.Add(new ColumnRiskFlag(
                table.Schema,
                table.Name,
                column.Name,
                column.DataType,
                guess,
                Math.Clamp(flag.Confidence, 0d, 1d)));
        }

        return resolved;
    }

    private static bool TryMatch(
        Dictionary<string, (TableSchema Table, ColumnSchema Column)> byQualified,
        SchemaCatalog catalog,
        RawColumnRiskFlag flag,
        out TableSchema table,
        out ColumnSchema column)
    {
        if (byQualified.TryGetValue($"{flag.Schema}.{flag.Table}.{flag.Column}", out var pair))
        {
            (table, column) = pair;
            return true;
        }

        // Schema name may differ from the snapshot; fall back to a table-name match.
        foreach (var t in catalog.Tables)
        {
            // The fallback ignores flag.Schema and returns the first table, in catalog order,
            // whose name matches and which has the column.
            if (!string.Equals(t.Name, flag.Table, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var match = t.Columns.FirstOrDefault(c => string.Equals(c.Name, flag.Column, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                table = t;
                column = match;
                return true;
            }
        }

        table = null!;
        column = null!;
        return false;
    }
}
