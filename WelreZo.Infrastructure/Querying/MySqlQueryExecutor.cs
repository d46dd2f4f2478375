/*
 * Runs caller SQL against MySQL, optionally on another database, and returns up to rowLimit rows
 * with the elapsed time. The timer starts before the connection opens, so connection setup counts
 * toward the reported milliseconds.
 */
using System.Diagnostics;
using MySqlConnector;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Infrastructure.Connections;

namespace WelreZo.Infrastructure.Querying;

/// <summary>Runs SELECT statements against MySQL in a read-only transaction.</summary>
public sealed class MySqlQueryExecutor : IQueryExecutor
{
    public DatabaseEngine Engine => DatabaseEngine.MySql;

    public async Task<QueryResult> ExecuteAsync(
        ConnectionProfile profile,
        string sql,
        int rowLimit,
        int timeoutSeconds,
        string? database = null,
        CancellationToken ct = default)
    {
        var profileForUse = ConnectionDatabaseOverride.WithDatabase(profile, database);
        var sw = Stopwatch.StartNew();

        await using var connection = new MySqlConnection(profileForUse.ConnectionString);
        await connection.OpenAsync(ct);

        // Without GLOBAL or SESSION, SET TRANSACTION affects only the next transaction, so it must
        // run before BeginTransactionAsync; the transaction is never committed.
        await using (var readOnly = new MySqlCommand("SET TRANSACTION READ ONLY", connection))
        {
            await readOnly.ExecuteNonQueryAsync(ct);
        }

        await using var transaction = await connection.BeginTransactionAsync(ct);
        // CommandTimeout bounds this command only, not opening the connection.
        await using var command = new MySqlCommand(sql, connection, transaction)
        {
            CommandTimeout = timeoutSeconds
        };

        await using var reader = await command.ExecuteReaderAsync(ct);
        var (columns, rows, truncated) = await QueryReader.ReadAsync(reader, rowLimit, ct);

        sw.Stop();
        return new QueryResult(columns, rows, rows.Count, truncated, sw.ElapsedMilliseconds);
    }
}
