// Stand-in for the SqlParser package's SqlParser.Ast.Statement (the package is not served here):
// only the statement kinds ParserSqlSafetyGuard tells apart.
namespace SqlParser.Ast;

/// <summary>One parsed SQL statement.</summary>
public abstract class Statement
{
    /// <summary>A query: SELECT, a parenthesised SELECT, or WITH whose main statement is a SELECT.</summary>
    public sealed class Select : Statement;

    /// <summary>Any other statement (INSERT, UPDATE, DELETE, MERGE, CREATE, DROP, ALTER, EXEC, GRANT, …).</summary>
    public sealed class Other(string keyword) : Statement
    {
        /// <summary>The statement's first keyword, upper-cased.</summary>
        public string Keyword { get; } = keyword;
    }
}
