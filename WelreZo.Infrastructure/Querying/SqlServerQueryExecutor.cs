/*
 * Runs one SQL text on SQL Server inside a transaction that is never committed, reads at most
 * rowLimit rows through QueryReader, and reports elapsed time covering connection open, execution
 * and reading.
 */
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;

namespace WelreZo.Infrastructure.Querying;

public sealed class SqlServerQueryExecutor : IQueryExecutor
{
    public DatabaseEngine Engine => DatabaseEngine.SqlServer;

    public async Task<QueryResult> ExecuteAsync(
        ConnectionProfile profile, string sql, int rowLimit, int timeoutSeconds, string? database = null, CancellationToken ct = default)
    {
        var effective = Connections.ConnectionDatabaseOverride.WithDatabase(profile, database);
        var sw = Stopwatch.StartNew();
        await using var conn = new SqlConnection(effective.ConnectionString);
        await conn.OpenAsync(ct);
        // Gerçek salt-okunur çalıştırma: her zaman rollback.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        // CommandTimeout is in seconds, and the cancellation token can also stop the open, execute
        // and read steps.
        await using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = timeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var (columns, rows, truncated) = await QueryReader.ReadAsync(reader, rowLimit, ct);
        sw.Stop();
        // The row count is the number of rows kept, so for a non-negative rowLimit it equals
        // rowLimit whenever truncated is true.
        return new QueryResult(columns, rows, rows.Count, truncated, sw.ElapsedMilliseconds);
    }
}
