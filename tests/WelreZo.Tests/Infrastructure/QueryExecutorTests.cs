/*
 * Runs the PostgreSQL and MySQL query executors against live test databases. Each test rebuilds a
 * three-row table in the default database and a one-row table in a second database. It then checks
 * reading up to the row limit and truncation, a write refused by the read-only transaction, and
 * reaching the second database through a per-call override. The shared Databases collection keeps
 * these tests from running in parallel with the schema tests.
 */
using System.Data.Common;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Infrastructure.Connections;
using WelreZo.Infrastructure.Querying;
using Xunit;

namespace WelreZo.Tests.Infrastructure;

[Collection("Databases")]
public class QueryExecutorTests
{
    private static async Task<(IQueryExecutor Executor, ConnectionProfile Profile)> ArrangeAsync(DatabaseEngine engine)
    {
        // Only two engines are handled here; anything other than PostgreSQL gets the MySQL
        // connection string and executor.
        var cs = engine == DatabaseEngine.PostgreSql ? TestDatabases.Postgres : TestDatabases.MySql;
        const string setup =
            "DROP TABLE IF EXISTS exec_items; CREATE TABLE exec_items (id INT PRIMARY KEY, name VARCHAR(20)); " +
            "INSERT INTO exec_items VALUES (1, 'a'), (2, 'b'), (3, NULL);";
        // The table is dropped and recreated each time, so every test starts from ids 1 to 3 with
        // a NULL name in the third row, whatever earlier tests left behind.
        await TestDatabases.RunAsync(engine, cs, setup);
        var profile = new ConnectionProfile { Id = "x", Name = "x", Engine = engine, ConnectionString = cs };
        // WithDatabase gives a copy of the profile aimed at welrezo_test2, and its connection
        // string prepares the table that the override test reads later.
        await TestDatabases.RunAsync(engine, ConnectionDatabaseOverride.WithDatabase(profile, "welrezo_test2").ConnectionString,
            "DROP TABLE IF EXISTS exec_other; CREATE TABLE exec_other (v INT); INSERT INTO exec_other VALUES (42);");
        IQueryExecutor executor = engine == DatabaseEngine.PostgreSql ? new NpgsqlQueryExecutor() : new MySqlQueryExecutor();
        return (executor, profile);
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task Reads_rows_and_stops_at_the_row_limit(DatabaseEngine engine)
    {
        var (executor, profile) = await ArrangeAsync(engine);

        // The first number after the SQL is the row limit. With 10, all three rows return and
        // Truncated stays false, and the database NULL arrives as a null cell.
        var all = await executor.ExecuteAsync(profile, "SELECT id, name FROM exec_items ORDER BY id", 10, 30);
        Assert.Equal(["id", "name"], all.Columns.Select(c => c.Name));
        Assert.Equal(3, all.RowCount);
        Assert.False(all.Truncated);
        Assert.Equal("b", all.Rows[1][1]);
        Assert.Null(all.Rows[2][1]);

        // A limit of 2 on three rows returns exactly 2 rows and sets Truncated, which reports that
        // more rows existed.
        var limited = await executor.ExecuteAsync(profile, "SELECT id FROM exec_items ORDER BY id", 2, 30);
        Assert.Equal(2, limited.RowCount);
        Assert.True(limited.Truncated);
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task A_write_is_refused_inside_the_read_only_transaction(DatabaseEngine engine)
    {
        var (executor, profile) = await ArrangeAsync(engine);

        // The DELETE goes straight to the executor without the SQL guard, so the refusal has to
        // come from the database itself; the count afterwards confirms no row was removed.
        var ex = await Assert.ThrowsAnyAsync<DbException>(() => executor.ExecuteAsync(profile, "DELETE FROM exec_items", 10, 30));
        Assert.Contains("read", ex.Message, StringComparison.OrdinalIgnoreCase);

        var left = await executor.ExecuteAsync(profile, "SELECT COUNT(*) FROM exec_items", 10, 30);
        // Convert.ToInt64 accepts whatever integer type the provider returns for COUNT(*).
        Assert.Equal(3L, Convert.ToInt64(left.Rows[0][0]));
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task Another_database_is_reached_through_the_override(DatabaseEngine engine)
    {
        var (executor, profile) = await ArrangeAsync(engine);

        var result = await executor.ExecuteAsync(profile, "SELECT v FROM exec_other", 10, 30, database: "welrezo_test2");

        Assert.Equal(42, Convert.ToInt32(result.Rows[0][0]));
    }
}
