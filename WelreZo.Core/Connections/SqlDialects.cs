/*
 * Names the SQL dialect of each database engine and lists all four dialect names.
 */
namespace WelreZo.Core.Connections;

public static class SqlDialects
{
    public const string PostgreSql = "PostgreSQL";
    public const string SqlServer = "SQL Server (T-SQL)";
    public const string MySql = "MySQL";
    public const string Oracle = "Oracle";

    public static readonly string[] All = [PostgreSql, SqlServer, MySql, Oracle];

    /// <summary>
    /// Any engine other than SQL Server, MySQL or Oracle gets the PostgreSQL name.
    /// </summary>
    public static string For(DatabaseEngine engine) => engine switch
    {
        DatabaseEngine.SqlServer => SqlServer,
        DatabaseEngine.MySql => MySql,
        DatabaseEngine.Oracle => Oracle,
        _ => PostgreSql,
    };
}
