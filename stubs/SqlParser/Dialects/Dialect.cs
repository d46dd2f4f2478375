// Stand-in for the SqlParser package's SqlParser.Dialects (the package is not served here): the dialects
// ParserSqlSafetyGuard picks, each telling the parser how that engine quotes names and writes comments.
namespace SqlParser.Dialects;

/// <summary>The lexical rules of one SQL dialect.</summary>
public abstract class Dialect
{
    /// <summary>Whether <paramref name="c"/> opens a quoted name, and the character that closes it.</summary>
    internal virtual bool IsIdentifierQuote(char c, out char closer)
    {
        closer = c;
        return c == '"';
    }

    /// <summary>Whether <paramref name="c"/> opens a string literal (closed by the same character).</summary>
    internal virtual bool IsStringQuote(char c) => c == '\'';

    /// <summary>Backslash escapes the next character inside a string.</summary>
    internal virtual bool BackslashEscapes => false;

    /// <summary><c>#</c> starts a line comment.</summary>
    internal virtual bool HashComments => false;

    /// <summary><c>--</c> starts a comment only when whitespace or the end follows it.</summary>
    internal virtual bool DashCommentNeedsSpace => false;

    /// <summary><c>/* */</c> comments nest.</summary>
    internal virtual bool NestedComments => false;

    /// <summary><c>$tag$ … $tag$</c> strings and <c>E'…'</c> escape strings.</summary>
    internal virtual bool DollarQuotes => false;

    /// <summary><c>/*! … */</c> comments are run as code by the server.</summary>
    internal virtual bool ExecutableComments => false;
}

/// <summary>Dialect-neutral rules: double-quoted and back-quoted names.</summary>
public sealed class GenericDialect : Dialect
{
    internal override bool IsIdentifierQuote(char c, out char closer)
    {
        closer = c;
        return c is '"' or '`';
    }
}

/// <summary>PostgreSQL: double-quoted names, nested comments, dollar-quoted and E'' strings.</summary>
public sealed class PostgreSqlDialect : Dialect
{
    internal override bool NestedComments => true;
    internal override bool DollarQuotes => true;
}

/// <summary>MySQL / MariaDB: back-quoted names, single- and double-quoted strings with backslash escapes, <c>#</c> and <c>-- </c> comments.</summary>
public sealed class MySqlDialect : Dialect
{
    internal override bool IsIdentifierQuote(char c, out char closer)
    {
        closer = c;
        return c == '`';
    }

    internal override bool IsStringQuote(char c) => c is '\'' or '"';
    internal override bool BackslashEscapes => true;
    internal override bool HashComments => true;
    internal override bool DashCommentNeedsSpace => true;
    internal override bool ExecutableComments => true;
}

/// <summary>SQL Server: bracketed and double-quoted names, nested comments.</summary>
public sealed class MsSqlDialect : Dialect
{
    internal override bool IsIdentifierQuote(char c, out char closer)
    {
        closer = c == '[' ? ']' : c;
        return c is '[' or '"';
    }

    internal override bool NestedComments => true;
}
