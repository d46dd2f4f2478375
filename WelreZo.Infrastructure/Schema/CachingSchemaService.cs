/*
 * Routes schema calls to the provider whose engine matches the profile's engine, and caches
 * catalogs per profile and database. Only GetSchemaAsync uses the cache; Invalidate drops one
 * profile's entries, and the other calls always go straight to the provider.
 */
using System.Collections.Concurrent;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;
using WelreZo.Infrastructure.Connections;

namespace WelreZo.Infrastructure.Schema;

/// <summary>Dispatches to the right <see cref="ISchemaProvider"/> by engine, with per-(profile,db) caching.</summary>
public sealed class CachingSchemaService : ISchemaService
{
    private readonly IReadOnlyList<ISchemaProvider> _providers;
    private readonly ConcurrentDictionary<string, SchemaCatalog> _cache = new();

    public CachingSchemaService(IEnumerable<ISchemaProvider> providers)
    {
        // Copied once; if several providers share an engine, Resolve picks the first.
        _providers = providers.ToList();
    }

    public Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Resolve(profile.Engine).TestConnectionAsync(profile, ct);

    public async Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, string? database = null,
        bool forceRefresh = false, CancellationToken ct = default)
    {
        var key = CacheKey(profile.Id, database);
        // A forced refresh skips the lookup but still overwrites the entry below.
        if (!forceRefresh && _cache.TryGetValue(key, out var cached)) return cached;
        var target = ConnectionDatabaseOverride.WithDatabase(profile, database);
        var catalog = await Resolve(profile.Engine).GetSchemaAsync(target, ct);
        _cache[key] = catalog;
        return catalog;
    }

    public Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Resolve(profile.Engine).ListDatabasesAsync(profile, ct);

    public Task<bool?> HasWriteAccessAsync(ConnectionProfile profile, CancellationToken ct = default)
        => Resolve(profile.Engine).HasWriteAccessAsync(profile, ct);

    public void Invalidate(string profileId)
    {
        // Matches keys built by CacheKey, removing every database entry for this profile.
        var prefix = profileId + "::";
        foreach (var k in _cache.Keys)
            if (k.StartsWith(prefix, StringComparison.Ordinal)) _cache.TryRemove(k, out _);
    }

    /// <summary>
    /// For profile "p1", database "sales" gives "p1::sales", and null gives "p1::", the same key as
    /// an empty name.
    /// </summary>
    private static string CacheKey(string profileId, string? database) => profileId + "::" + (database ?? string.Empty);

    /// <summary>
    /// Unknown engines throw NotSupportedException before any provider call is made.
    /// </summary>
    private ISchemaProvider Resolve(DatabaseEngine engine) =>
        _providers.FirstOrDefault(p => p.Engine == engine)
        ?? throw new NotSupportedException($"No schema provider registered for engine '{engine}'.");
}
