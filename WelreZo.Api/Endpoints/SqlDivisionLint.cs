/*
 * Scans SQL text one character at a time and reports the first '/' whose right-hand operand is
 * neither a NULLIF call nor a non-zero numeric literal. Quoted strings, quoted identifiers and
 * comments are stepped over. HasUnprotectedDivision drives the scan, IsProtected inspects the text
 * after each slash, and SkipQuoted finds where a quoted run ends.
 */
namespace WelreZo.Api.Endpoints;

/// <summary>Finds divisions whose denominator is not wrapped in NULLIF(…, 0).</summary>
internal static class SqlDivisionLint
{
    /// <summary>'/' inside strings, quoted names and comments is ignored; a non-zero number literal is a safe denominator.</summary>
    public static bool HasUnprotectedDivision(string? sql)
    {
        if (string.IsNullOrEmpty(sql))
        {
            return false;
        }

        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            // At the last character, next is '\0', which matches none of the pair checks below, so
            // no lookahead reads past the end.
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (c is '\'' or '"' or '`' or '[')
            {
                i = SkipQuoted(sql, i, c == '[' ? ']' : c);
            }
            else if (c == '-' && next == '-')
            {
                var end = sql.IndexOf('\n', i);
                // A line comment runs to the next newline; with no newline left, the scan stops.
                i = end < 0 ? sql.Length : end + 1;
            }
            else if (c == '/' && next == '*')
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
            }
            else if (c == '/')
            {
                if (!IsProtected(sql, i + 1))
                {
                    return true;
                }
                i++;
            }
            else
            {
                i++;
            }
        }
        return false;
    }

    private static bool IsProtected(string sql, int start)
    {
        var rest = sql.AsSpan(start).TrimStart();
        // Opening parentheses are peeled off, so '/ (NULLIF(x, 0))' and '/ (2)' count as
        // protected, but a '(SELECT' denominator stops the peeling and is flagged.
        while (rest.StartsWith("(") && !rest.StartsWith("(SELECT", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[1..].TrimStart();
        }
        if (rest.StartsWith("NULLIF", StringComparison.OrdinalIgnoreCase) && rest[6..].TrimStart().StartsWith("("))
        {
            return true;
        }

        var digits = 0;
        while (digits < rest.Length && (char.IsAsciiDigit(rest[digits]) || rest[digits] == '.'))
        {
            digits++;
        }
        // For example, '/ 100' gives digits 3 and value 100, so it is protected; '/ 0' and '/ 0.0'
        // parse to zero and are flagged; '1.2.3' fails to parse and is flagged.
        return digits > 0 && decimal.TryParse(rest[..digits], System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var value) && value != 0;
    }

    private static int SkipQuoted(string sql, int start, char closer)
    {
        var k = start + 1;
        while (k < sql.Length)
        {
            if (sql[k] == closer)
            {
                // A doubled closer ('' inside a string, ]] inside brackets) is an escaped
                // character, not the end of the run.
                if (k + 1 < sql.Length && sql[k + 1] == closer) { k += 2; continue; }
                return k + 1;
            }
            k++;
        }
        return k;
    }
}
