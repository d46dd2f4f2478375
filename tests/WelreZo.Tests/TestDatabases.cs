using MySqlConnector;
using Npgsql;
using WelreZo.Core.Connections;

namespace WelreZo.Tests;

/// <summary>
/// Connection strings of the test servers that .ci/databases.sh starts: read from the environment, else the
/// loopback defaults the script creates.
/// </summary>
public static class TestDatabases
{
    /// <summary>PostgreSQL, login welrezo with full rights on welrezo_test (and welrezo_test2).</summary>
    public static string Postgres => Read("WELREZO_TEST_PG",
        "Host=127.0.0.1;Port=5432;Username=welrezo;Password=welrezo;Database=welrezo_test");

    /// <summary>PostgreSQL, read-only login welrezo_ro on welrezo_test.</summary>
    public static string PostgresReadOnly => Read("WELREZO_TEST_PG_RO",
        "Host=127.0.0.1;Port=5432;Username=welrezo_ro;Password=welrezo_ro;Database=welrezo_test");

    /// <summary>MariaDB, login welrezo with full rights on welrezo_test (and welrezo_test2).</summary>
    public static string MySql => Read("WELREZO_TEST_MYSQL",
        "Server=127.0.0.1;Port=3306;User ID=welrezo;Password=welrezo;Database=welrezo_test");

    /// <summary>MariaDB, read-only login welrezo_ro on welrezo_test.</summary>
    public static string MySqlReadOnly => Read("WELREZO_TEST_MYSQL_RO",
        "Server=127.0.0.1;Port=3306;User ID=welrezo_ro;Password=welrezo_ro;Database=welrezo_test");

    /// <summary>Runs setup SQL (several statements allowed) on PostgreSQL or MySQL.</summary>
    public static async Task RunAsync(DatabaseEngine engine, string connectionString, string sql)
    {
        if (engine == DatabaseEngine.PostgreSql)
        {
            await using var pg = new NpgsqlConnection(connectionString);
            await pg.OpenAsync();
            await new NpgsqlCommand(sql, pg).ExecuteNonQueryAsync();
            return;
        }

        await using var my = new MySqlConnection(connectionString);
        await my.OpenAsync();
        await new MySqlCommand(sql, my).ExecuteNonQueryAsync();
    }

    private static string Read(string variable, string fallback)
        => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value : fallback;
}
