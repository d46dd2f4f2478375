using System.Diagnostics;
using Npgsql;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Infrastructure.Connections;

namespace WelreZo.Infrastructure.Querying;

/// <summary>
/// Read-only query executor for PostgreSQL. The server enforces read-only access via
/// <c>SET TRANSACTION READ ONLY</c> on a transaction that begins immediately after
/// the connection opens. Because PostgreSQL transactions are connection-bound, the query
/// command runs inside that transaction, which is disposed after the command and reader.
/// </summary>
public sealed class NpgsqlQueryExecutor : IQueryExecutor
{
    public DatabaseEngine Engine => DatabaseEngine.PostgreSql;

    public async Task<QueryResult> ExecuteAsync(
        ConnectionProfile profile,
        string sql,
        int rowLimit,
        int timeoutSeconds,
        string? database = null,
        CancellationToken ct = default)
    {
        // Other-database switch: substitute the catalog in ConnectionString.
        profile = ConnectionDatabaseOverride.WithDatabase(profile, database);

        // Elapsed time covers opening the connection and the read-only setup, not only the query.
        var sw = Stopwatch.StartNew();

        await using var connection = new NpgsqlConnection(profile.ConnectionString);

        // Read-only transaction begins right after the connection opens:
        // the server enforces read-only. Transactions are connection-bound in PostgreSQL.
        await connection.OpenAsync(ct);
        // Never committed, so disposing it at method exit rolls the transaction back and nothing
        // the query did persists.
        await using var tx = await connection.BeginTransactionAsync(ct);

        // PostgreSQL accepts SET TRANSACTION READ ONLY only before the first query of the
        // transaction, so this must run before the user's SQL.
        await using (var roCmd = new NpgsqlCommand("SET TRANSACTION READ ONLY", connection, tx))
        {
            await roCmd.ExecuteNonQueryAsync(ct);
        }

        // The timeout applies only to the user's command; the setup command keeps the default.
        // The reader closes before its command, and both before the transaction and connection.
        await using var cmd = new NpgsqlCommand(sql, connection, tx) { CommandTimeout = timeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var (columns, rows, hasMore) = await QueryReader.ReadAsync(reader, rowLimit, ct);

        sw.Stop();
        return new QueryResult(columns, rows, rows.Count, hasMore, sw.ElapsedMilliseconds);
    }
}
