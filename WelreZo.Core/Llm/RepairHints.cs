namespace WelreZo.Core.Llm;

/// <summary>
/// Deterministic SQL repair hints, injected into the NL2SQL repair prompt so
/// every backend gets the same advice on the same failure.
/// </summary>
public static class RepairHints
{
    /// <param name="error">The failed statement's execution error verbatim.</param>
    /// <returns>A one-line actionable hint, or null when no hint applies.</returns>
    public static string? For(string? error)
    {
        // Empty, null or whitespace errors get no hint.
        if (string.IsNullOrWhiteSpace(error))
        {
            return null;
        }

        // Checks run in order and the first match wins, so an error holding tokens from two groups
        // gets the earlier group's hint.
        if (Any(error,
            "divide by zero",
            "division by zero",
            "sıfıra bölme",
            "[error code: 8134]",   // SQL Server
            "[error code: 22012]",  // division_by_zero SQLSTATE
            "ORA-01476"))           // Oracle's divisor-is-zero error
        {
            // Matching is substring-based, so vendor prefixes and quoted identifiers around these
            // tokens do not block a match.
            return "Wrap EVERY division denominator in NULLIF(<denominator>, 0) so a zero denominator yields NULL instead of failing, and CAST one operand to DECIMAL to avoid integer division.";
        }

        // Covers a SELECT alias used in WHERE or GROUP BY too, which engines report as an unknown
        // column.
        if (Any(error,
            "invalid column name",  // SQL Server: Invalid column name 'x'
            "unknown column",       // MariaDB/MySQL: Unknown column 'x' in 'field list'
            "[error code: 207]",    // SQL Server
            "[error code: 42703]",  // PostgreSQL undefined_column SQLSTATE
            "[error code: 1054]",   // MariaDB/MySQL
            "ORA-00904"))           // Oracle: invalid identifier
        {
            return "Use ONLY identifiers exactly as given in the schema, and never reference a SELECT alias inside WHERE/GROUP BY/HAVING — repeat the expression or wrap the query in a subquery.";
        }

        // Grouping errors come after the column check, so an error text naming both a missing
        // column and grouping gets the identifier hint.
        if (Any(error,
            "[error code: 8120]",                       // SQL Server
            "[error code: 42803]",                      // PostgreSQL grouping_error SQLSTATE
            "ORA-00979",                                // Oracle: not a GROUP BY expression
            "must appear in the GROUP BY",              // PostgreSQL
            "not contained in either an aggregate"))    // SQL Server
        {
            return "Every SELECT-list column that is not inside an aggregate function must also appear in GROUP BY.";
        }

        // Date parse and overflow errors share one hint because both usually come from non-ISO
        // literals or computed period ends.
        if (Any(error,
            "[error code: 241]",                        // SQL Server
            "[error code: 242]",                        // SQL Server
            "[error code: 22007]",                      // invalid_datetime_format SQLSTATE
            "[error code: 22008]",                      // datetime_field_overflow SQLSTATE
            "ORA-01861",                                // Oracle: literal does not match format string
            "conversion failed when converting date",   // SQL Server
            "invalid input syntax for type date",       // PostgreSQL
            "invalid input syntax for type timestamp")) // PostgreSQL
        {
            return "Write date literals ONLY in ISO form ('2025-01-01') and filter periods with half-open ranges (col >= period_start AND col < next_period_start).";
        }
        // Unmatched errors return null so the repair prompt carries no generic advice.
        return null;
    }

    /// Case-insensitive match of any token against the error text.
    private static bool Any(string? error, params string[] tokens) =>
        tokens.Any(token => error?.Contains(token, StringComparison.OrdinalIgnoreCase) == true);
}
