/*
 * Works out which flagged column annotations apply to a SQL statement. An entry counts only if it
 * is flagged, its table was in the catalog that was sent, and its column name appears in the SQL
 * as a whole word. Each qualified column is reported once.
 */
using WelreZo.Api.Contracts;
using WelreZo.Core.Annotations;
using WelreZo.Core.Schema;
using System.Text.RegularExpressions;

namespace WelreZo.Api.Endpoints;

internal static class AnnotationFlagUsage
{
    public static IReadOnlyList<UsedColumnFlag> FindUsed(
        string sql, SchemaCatalog sentCatalog, IReadOnlyList<ColumnReviewEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(sql) || entries.Count == 0)
            return Array.Empty<UsedColumnFlag>();

        var sentTables = new HashSet<string>(
            sentCatalog.Tables.Select(t => t.QualifiedName), StringComparer.OrdinalIgnoreCase);
        var used = new List<UsedColumnFlag>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            if (entry.Status != AnnotationStatus.Flagged) continue;
            if (!sentTables.Contains(entry.Schema + "." + entry.Table)) continue;
            // The SQL is matched on the column name alone, so a column with the same name in
            // another sent table also counts as used.
            if (!ReferencesColumn(sql, entry.Column)) continue;
            if (!seen.Add(entry.QualifiedColumn)) continue;
            used.Add(new UsedColumnFlag(entry.Schema, entry.Table, entry.Column, entry.Guess));
        }
        return used;
    }

    private static bool ReferencesColumn(string sql, string column)
    {
        if (string.IsNullOrWhiteSpace(column)) return false;
        // Word boundaries stop partial matches. For example, "id" does not match inside "user_id"
        // because the underscore is a word character. Regex.Escape makes the column name match
        // literally.
        return Regex.IsMatch(sql, @"\b" + Regex.Escape(column) + @"\b", RegexOptions.IgnoreCase);
    }
}
