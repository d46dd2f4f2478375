using WelreZo.Core.Connections;

namespace WelreZo.Core.Schema;

/// <summary>
/// Facade that routes to the right <see cref="ISchemaProvider"/> for a profile's engine and
/// caches the catalog so repeated NL2SQL prompts don't re-query the system catalog.
/// </summary>
public interface ISchemaService
{
    /// <summary>
    /// Same contract as the provider: a failed connection reports false rather than throwing.
    /// </summary>
    Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// The catalog for <paramref name="database"/>, or the profile's own database when none is
    /// named. Database is part of the cache key — without the override a second database on the
    /// same server would be served the first one's catalog.
    /// </summary>
    Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, string? database = null,
        bool forceRefresh = false, CancellationToken ct = default);

    /// <summary>Databases the credentials can reach on the profile's server.</summary>
    Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <inheritdoc cref="ISchemaProvider.HasWriteAccessAsync"/>
    Task<bool?> HasWriteAccessAsync(ConnectionProfile profile, CancellationToken ct = default) =>
        Task.FromResult<bool?>(null);

    /// <summary>Drop a profile's cached catalogs, on every database it has read.</summary>
    void Invalidate(string profileId);
}
