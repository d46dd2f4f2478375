using WelreZo.Core.Connections;

namespace WelreZo.Core.Schema;

/// <summary>
/// Engine-specific reader. Each engine exposes its own system catalog; this abstraction is the
/// canonical metadata layer every downstream feature (NL2SQL, charts, exploration) builds on.
/// </summary>
public interface ISchemaProvider
{
    DatabaseEngine Engine { get; }

    /// <summary>Verifies the credentials can open a session; never throws for connection failures.</summary>
    Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Returns every table, infrastructure included; filtering belongs to the caller.
    /// </summary>
    Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Names of the databases on this server the credentials can reach. A SQL Server server-level
    /// login and a PostgreSQL role can see several; the profile names only one.
    /// </summary>
    Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Whether the credentials may write — the studio shows it, and the guard enforces it. Best
    /// effort: <c>null</c> means the engine cannot say without risking a write attempt, which is
    /// the guard's job rather than a metadata read.
    /// </summary>
    Task<bool?> HasWriteAccessAsync(ConnectionProfile profile, CancellationToken ct = default) =>
        Task.FromResult<bool?>(null);
}
