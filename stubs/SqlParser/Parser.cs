// Stand-in for the SqlParser package's SqlParser.Parser (the package is not served here): only
// ParseSql(sql, dialect), as ParserSqlSafetyGuard calls it. It splits the text into statements on top-level
// ';' while honouring the dialect's strings, quoted names and comments, and tells a query (Statement.Select)
// from every other statement by its keywords. Text it cannot read throws ParserException.
using SqlParser.Ast;
using SqlParser.Dialects;

namespace SqlParser;

/// <summary>Thrown for SQL text the parser cannot read.</summary>
public sealed class ParserException(string message) : Exception(message);

/// <summary>Splits SQL text into statements and classifies each one.</summary>
public sealed class Parser
{
    private const string StringToken = "'";
    private const string QuotedNameToken = "\"";

    /// <summary>Keywords that start a statement of their own and have no place inside a query.</summary>
    private static readonly HashSet<string> StatementKeywords =
    [
        "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "DROP", "ALTER", "TRUNCATE", "EXEC", "EXECUTE",
        "GRANT", "REVOKE", "DENY", "DECLARE", "BACKUP", "RESTORE", "DBCC", "SHUTDOWN", "KILL", "CALL",
        "COMMIT", "ROLLBACK",
    ];

    /// <summary>
    /// Parses <paramref name="sql"/> under <paramref name="dialect"/>. Statements holding only whitespace or
    /// comments (an empty trailing statement, for one) are no statements.
    /// </summary>
    public List<Statement> ParseSql(string sql, Dialect dialect)
    {
        var statements = new List<Statement>();
        var tokens = new List<string>();
        var depth = 0;
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var next = At(sql, i + 1);
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && next == '-'
                     && (!dialect.DashCommentNeedsSpace || i + 2 >= sql.Length || char.IsWhiteSpace(sql[i + 2])))
            {
                i = SkipLine(sql, i);
            }
            else if (c == '#' && dialect.HashComments)
            {
                i = SkipLine(sql, i);
            }
            else if (c == '/' && next == '*')
            {
                if (dialect.ExecutableComments && (At(sql, i + 2) == '!' || (At(sql, i + 2) == 'M' && At(sql, i + 3) == '!')))
                {
                    throw new ParserException($"Çalıştırılabilir yorum (/*! … */, /*M! … */) okunamıyor ({i + 1}. karakter).");
                }

                i = SkipBlockComment(sql, i, dialect.NestedComments);
            }
            else if (dialect.IsStringQuote(c))
            {
                i = SkipQuoted(sql, i, c, dialect.BackslashEscapes, "Kapanmamış dize sabiti");
                tokens.Add(StringToken);
            }
            else if (dialect.IsIdentifierQuote(c, out var closer))
            {
                i = SkipQuoted(sql, i, closer, false, "Kapanmamış tırnaklı ad");
                tokens.Add(QuotedNameToken);
            }
            else if (c == '$' && dialect.DollarQuotes && DollarTag(sql, i) is { } tag)
            {
                var end = sql.IndexOf(tag, i + tag.Length, StringComparison.Ordinal);
                if (end < 0)
                {
                    throw new ParserException($"Kapanmamış dolar tırnaklı dize ({i + 1}. karakter).");
                }

                i = end + tag.Length;
                tokens.Add(StringToken);
            }
            else if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '$')) i++;
                if (dialect.DollarQuotes && i - start == 1 && c is 'E' or 'e' && i < sql.Length && sql[i] == '\'')
                {
                    // PostgreSQL E'…' string: backslash escapes inside it.
                    i = SkipQuoted(sql, i, '\'', true, "Kapanmamış dize sabiti");
                    tokens.Add(StringToken);
                }
                else
                {
                    tokens.Add(sql[start..i].ToUpperInvariant());
                }
            }
            else
            {
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth == 0)
                    {
                        throw new ParserException($"Eşi olmayan kapanış parantezi ({i + 1}. karakter).");
                    }

                    depth--;
                }
                else if (c == ';')
                {
                    if (depth > 0)
                    {
                        throw new ParserException($"Parantez kapanmadan ';' geldi ({i + 1}. karakter).");
                    }

                    AddStatement(statements, tokens);
                    tokens = new List<string>();
                    i++;
                    continue;
                }

                tokens.Add(c.ToString());
                i++;
            }
        }

        if (depth > 0)
        {
            throw new ParserException("Kapanmamış parantez.");
        }

        AddStatement(statements, tokens);
        return statements;
    }

    private static void AddStatement(List<Statement> statements, List<string> tokens)
    {
        if (tokens.Count == 0)
        {
            return;
        }

        var keyword = MainKeyword(tokens, 0);
        if (keyword != "SELECT")
        {
            statements.Add(new Statement.Other(keyword));
            return;
        }

        // Without ';' another statement can still follow (SQL Server runs "SELECT 1 DELETE FROM t" as two):
        // a statement keyword inside a query is not read. A qualified name (t.update), a function call
        // (TRUNCATE(x, 2)) and FOR [NO KEY] UPDATE are no statement keywords.
        for (var j = 1; j < tokens.Count; j++)
        {
            if (StatementKeywords.Contains(tokens[j]) && tokens[j - 1] != "." && At(tokens, j + 1) != "("
                && !(tokens[j] == "UPDATE" && tokens[j - 1] is "FOR" or "KEY"))
            {
                throw new ParserException($"Sorgu içinde beklenmeyen {tokens[j]} ifadesi.");
            }
        }

        statements.Add(new Statement.Select());
    }

    /// <summary>
    /// The keyword of the statement starting at <paramref name="start"/>, past leading parentheses. For WITH it
    /// is the main statement's keyword, unless a common table expression is not itself a query: then that
    /// expression's keyword (a data-modifying WITH is no query).
    /// </summary>
    private static string MainKeyword(List<string> tokens, int start)
    {
        var j = start;
        while (j < tokens.Count && tokens[j] == "(") j++;
        if (j >= tokens.Count || !IsWord(tokens[j]))
        {
            throw new ParserException("İfade bir anahtar sözcükle başlamıyor.");
        }

        if (tokens[j] != "WITH")
        {
            return tokens[j];
        }

        j++;
        if (At(tokens, j) == "RECURSIVE") j++;
        while (true)
        {
            if (At(tokens, j) is not { } name || !(IsWord(name) || name == QuotedNameToken))
            {
                throw new ParserException("WITH ifadesinde ad bekleniyordu.");
            }

            j++;
            if (At(tokens, j) == "(") j = AfterGroup(tokens, j);
            if (At(tokens, j) != "AS")
            {
                throw new ParserException("WITH ifadesinde AS bekleniyordu.");
            }

            j++;
            if (At(tokens, j) == "NOT") j++;
            if (At(tokens, j) == "MATERIALIZED") j++;
            if (At(tokens, j) != "(")
            {
                throw new ParserException("WITH ifadesinde parantez içinde sorgu bekleniyordu.");
            }

            var body = MainKeyword(tokens, j + 1);
            if (body != "SELECT")
            {
                return body;
            }

            j = AfterGroup(tokens, j);
            if (At(tokens, j) != ",") break;
            j++;
        }

        return MainKeyword(tokens, j);
    }

    private static string? At(List<string> tokens, int index) => index < tokens.Count ? tokens[index] : null;

    private static char At(string sql, int index) => index < sql.Length ? sql[index] : '\0';

    private static bool IsWord(string token) => char.IsLetter(token[0]) || token[0] == '_';

    /// <summary>The index after the parenthesised group opening at <paramref name="open"/>.</summary>
    private static int AfterGroup(List<string> tokens, int open)
    {
        var depth = 0;
        for (var j = open; j < tokens.Count; j++)
        {
            if (tokens[j] == "(") depth++;
            else if (tokens[j] == ")" && --depth == 0) return j + 1;
        }

        throw new ParserException("Kapanmamış parantez.");
    }

    private static int SkipLine(string sql, int i)
    {
        while (i < sql.Length && sql[i] != '\n') i++;
        return i;
    }

    private static int SkipBlockComment(string sql, int start, bool nested)
    {
        var depth = 0;
        var i = start;
        while (i + 1 < sql.Length)
        {
            if (sql[i] == '/' && sql[i + 1] == '*' && (nested || depth == 0))
            {
                depth++;
                i += 2;
            }
            else if (sql[i] == '*' && sql[i + 1] == '/')
            {
                i += 2;
                if (--depth == 0) return i;
            }
            else
            {
                i++;
            }
        }

        throw new ParserException($"Kapanmamış blok yorum ({start + 1}. karakter).");
    }

    /// <summary>
    /// Skips a literal opened at <paramref name="start"/> and closed by <paramref name="closer"/>; a doubled
    /// closer stands for itself, and with <paramref name="backslash"/> a backslash escapes the next character.
    /// </summary>
    private static int SkipQuoted(string sql, int start, char closer, bool backslash, string what)
    {
        var i = start + 1;
        while (i < sql.Length)
        {
            if (backslash && sql[i] == '\\')
            {
                i += 2;
            }
            else if (sql[i] == closer)
            {
                if (i + 1 < sql.Length && sql[i + 1] == closer)
                {
                    i += 2;
                }
                else
                {
                    return i + 1;
                }
            }
            else
            {
                i++;
            }
        }

        throw new ParserException($"{what} ({start + 1}. karakter).");
    }

    /// <summary>The <c>$tag$</c> opening a dollar-quoted string at <paramref name="i"/>, or null for a parameter such as $1.</summary>
    private static string? DollarTag(string sql, int i)
    {
        var j = i + 1;
        if (j < sql.Length && char.IsDigit(sql[j])) return null;
        while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
        return j < sql.Length && sql[j] == '$' ? sql[i..(j + 1)] : null;
    }
}
