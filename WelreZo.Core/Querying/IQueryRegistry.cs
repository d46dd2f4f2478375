namespace WelreZo.Core.Querying;

/// <summary>
/// Registers SQL under an opaque <c>queryId</c> and looks it up again.
/// </summary>
public interface IQueryRegistry
{
    /// <summary>Persists <paramref name="sql"/> and returns a fresh <c>queryId</c>.</summary>
    Task<string> RegisterAsync(string connectionId, string database, string sql, CancellationToken cancellationToken);

    /// <summary>Returns the registered entry, or <c>null</c> if the id is unknown.</summary>
    Task<RegisteredQuery?> FindAsync(string queryId, CancellationToken cancellationToken);
}
