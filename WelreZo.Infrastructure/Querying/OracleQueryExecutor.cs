using System.Data.Common;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Infrastructure.Connections;

namespace WelreZo.Infrastructure.Querying;

/// <summary>
/// <see cref="IQueryExecutor"/> for Oracle over Oracle.ManagedDataAccess.Core.
/// </summary>
public sealed class OracleQueryExecutor : IQueryExecutor
{
    public DatabaseEngine Engine => DatabaseEngine.Oracle;

    public async Task<QueryResult> ExecuteAsync(
        ConnectionProfile profile, string sql, int rowLimit, int timeoutSeconds,
        string? database = null, CancellationToken ct = default)
    {
        // Applied before the connection is built, so the optional database choice reaches the
        // connection string.
        profile = ConnectionDatabaseOverride.WithDatabase(profile, database);
        var sw = Stopwatch.StartNew();
        await using var connection = new OracleConnection(profile.ConnectionString);
        await connection.OpenAsync(ct);
        // Wrap the whole read in a READ ONLY transaction. It is never committed;
        // disposing it rolls back, so nothing is written either way.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // SET TRANSACTION must be the first statement in the transaction, so this runs before the
        // user's SQL.
        await using (var cmd = new OracleCommand("SET TRANSACTION READ ONLY", connection)
        {
            Transaction = (OracleTransaction)transaction,
        })
        {
            await cmd.ExecuteNonQueryAsync(ct);
        }
        await using var command = new OracleCommand(sql, connection)
        {
            CommandTimeout = timeoutSeconds,
            Transaction = (OracleTransaction)transaction,
        };
        await using var reader = await command.ExecuteReaderAsync(ct);

        // Oracle numbers that exceed .NET decimal's 28-digit range (NUMBER can
        // hold 38) make the driver's conversion throw; read those rounded to
        // 28 digits instead.
        var (columns, rows, truncated) = await QueryReader.ReadAsync(reader, rowLimit, ct, ReadValue);
        sw.Stop();
        // The elapsed time covers connecting, executing and reading up to the row limit.
        return new QueryResult(columns, rows, rows.Count, truncated, sw.ElapsedMilliseconds);
    }

    private static object? ReadValue(DbDataReader reader, int i)
    {
        try
        {
            return reader.GetValue(i);
        }
        catch (Exception ex) when (ex is InvalidCastException or OverflowException)
        {
            // Rounding to 28 significant digits brings the value within decimal's range, so the
            // .Value conversion no longer throws. A value like 1.23456789012345678901234567890123
            // loses its last digits rather than failing the query.
            var value = ((OracleDataReader)reader).GetOracleDecimal(i);
            return value.IsNull
                ? DBNull.Value
                : OracleDecimal.SetPrecision(value, 28).Value;
        }
    }
}
