/*
 * Drives the parser-based SQL guard with per-engine statements. Each accepted case is a single
 * SELECT whose semicolons, comment markers or write keywords sit inside strings, quoted
 * identifiers, dollar quotes or comments. Each refused case must give a reason containing a set
 * fragment, which shows which rule fired: empty input, no statement, several statements, a
 * non-SELECT, INTO, a blocked function, an admin command, an unsupported comment or escape, or a
 * parse failure.
 */
using WelreZo.Core.Connections;
using WelreZo.Infrastructure.Querying;
using Xunit;

namespace WelreZo.Tests.Infrastructure;

public class ParserSqlSafetyGuardTests
{
    private readonly ParserSqlSafetyGuard _guard = new();

    /// <summary>
    /// The PostgreSQL dollar quote and nested block comment, the MySQL backtick and hash comment,
    /// and the SQL Server bracket identifier each hide a semicolon or write keyword that must not
    /// count as a second statement. A trailing semicolon after a line comment is also accepted.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT 1")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT id FROM t WHERE name = 'a;b' -- ; DROP TABLE t\n;")]
    [InlineData(DatabaseEngine.PostgreSql, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5) SELECT i FROM n")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT $x$;DROP$x$, data->>'k' FROM t /* a /* nested */ b */ FOR UPDATE")]
    [InlineData(DatabaseEngine.MySql, "(SELECT `a;b` FROM t) UNION (SELECT \"c;d\") # ; DELETE")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT [a;b], N'x' FROM dbo.t")]
    public void One_select_passes(DatabaseEngine engine, string sql)
    {
        var result = _guard.Validate(sql, engine);

        // The reason is passed as the assertion message, so a failing case shows why the guard
        // refused it.
        Assert.True(result.IsAllowed, result.Reason);
    }

    /// <summary>
    /// Several refusals depend on the dialect. In MySQL, "--1" right after a value is not a
    /// comment, so a second statement follows it. A backslash escape in a MySQL string, nested
    /// block comments in SQL Server and a MySQL versioned comment are refused, while nesting is
    /// accepted for PostgreSQL. A data-modifying CTE is refused even though the outer statement is
    /// a SELECT, and two SQL Server statements without a separator fail to parse.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.PostgreSql, "   ", "SQL boş")]
    [InlineData(DatabaseEngine.PostgreSql, "-- yalnızca yorum\n;", "bulunamadı")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT 1; SELECT 2", "çoklu ifade")]
    [InlineData(DatabaseEngine.MySql, "SELECT 1--1; DROP TABLE t", "çoklu ifade")]
    [InlineData(DatabaseEngine.PostgreSql, "DELETE FROM t", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.MySql, "UPDATE t SET a = 1", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.MySql, "INSERT INTO t VALUES (1)", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.PostgreSql, "CREATE TABLE x (id int)", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.PostgreSql, "GRANT SELECT ON t TO u", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.SqlServer, "EXEC sp_who", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.PostgreSql, "WITH d AS (DELETE FROM t RETURNING *) SELECT * FROM d", "salt-okunur SELECT")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT * INTO t2 FROM t", "INTO")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT pg_sleep(10)", "fonksiyon")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT * FROM OPENROWSET('SQLNCLI', 's', 'q')", "fonksiyon")]
    [InlineData(DatabaseEngine.MySql, "SELECT LOAD_FILE('/etc/passwd')", "fonksiyon")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT 1 RECONFIGURE", "yönetim komutu")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT * FROM msdb.dbo.sp_add_job", "yönetim komutu")]
    [InlineData(DatabaseEngine.MySql, @"SELECT 'it\'s'", "ters-eğik")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT 1 /* a /* b */ */", "İç içe blok yorum")]
    [InlineData(DatabaseEngine.MySql, "SELECT 1 /*!50000 , 2 */", "koşullu yorum")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT 'abc", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT [abc FROM t", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT 1 /* open", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT (1", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT 1)", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.PostgreSql, "42", "ayrıştırılamadı")]
    [InlineData(DatabaseEngine.SqlServer, "SELECT 1 DELETE FROM t", "ayrıştırılamadı")]
    public void Everything_else_is_refused(DatabaseEngine engine, string sql, string reason)
    {
        var result = _guard.Validate(sql, engine);

        Assert.False(result.IsAllowed);
        // Only a fragment of the reason is checked, so the wording around it can change without
        // breaking these cases.
        Assert.Contains(reason, result.Reason);
    }
}
