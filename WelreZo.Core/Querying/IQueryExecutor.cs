/*
 * Declares running SQL on one engine against a connection profile, with a row limit, a timeout and
 * an optional database.
 */
using WelreZo.Core.Connections;

namespace WelreZo.Core.Querying;

public interface IQueryExecutor
{
    DatabaseEngine Engine { get; }
    Task<QueryResult> ExecuteAsync(ConnectionProfile profile, string sql, int rowLimit, int timeoutSeconds, string? database = null, CancellationToken ct = default);
}
