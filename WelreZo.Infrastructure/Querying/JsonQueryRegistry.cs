/*
 * Maps a connection, database and SQL text to a stable query ID kept in a JSON file, and turns an
 * ID back into those values. Each call holds the semaphore while it reads the whole file, edits
 * the list in memory and rewrites it. Every use stamps the entry one above the highest stamp, and
 * once the list exceeds the size limit the lowest stamps are evicted first.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Core.Storage;

namespace WelreZo.Infrastructure.Querying;

/// <summary>JSON-file backed registry, keyed by connection/database/sql hash, bounded by LRU-by-use.</summary>
public sealed class JsonQueryRegistry : IQueryRegistry
{
    private const int DefaultMaxEntries = 1000;
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly ISecretProtector _protector;
    private readonly IAccountDataPaths _paths;
    private readonly string? _fixedFilePath;
    /// <summary>
    /// Upper bound on stored entries, checked only when a new entry is added; reusing an existing
    /// entry never evicts.
    /// </summary>
    private readonly int _maxEntries;
    /// <summary>
    /// Lets one caller at a time into RegisterAsync or FindAsync on this instance, so their
    /// read-modify-write cycles do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonQueryRegistry(ISecretProtector protector, IAccountDataPaths paths, int maxEntries = DefaultMaxEntries)
    {
        _protector = protector;
        _paths = paths;
        _maxEntries = maxEntries;
    }

    /// <summary>Test seam: explicit file path instead of resolving from IAccountDataPaths.</summary>
    public JsonQueryRegistry(ISecretProtector protector, string filePath, int maxEntries = DefaultMaxEntries)
    {
        _protector = protector;
        // _paths stays null here, which is why ResolvePathAsync checks _fixedFilePath first.
        _fixedFilePath = filePath;
        _maxEntries = maxEntries;
    }

    public async Task<string> RegisterAsync(string connectionId, string database, string sql, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var path = await ResolvePathAsync(cancellationToken);
            var entries = await ReadAllAsync(path, cancellationToken);

            // Stamps 3 and 7 in the file give 8; an empty file gives 1.
            long seq = entries.Count == 0 ? 1 : entries.Max(e => e.LastUsedSeq) + 1;
            var key = DedupeKey(connectionId, database, sql);

            var existing = entries.FindIndex(e => e.Key == key);
            if (existing >= 0)
            {
                // A repeat registration reuses the stored ID and only bumps its stamp, so the same
                // triple never adds a duplicate.
                entries[existing] = entries[existing] with { LastUsedSeq = seq };
                await WriteAllAsync(path, entries, cancellationToken);
                return entries[existing].QueryId;
            }

            var entry = new Entry(
                QueryId: Guid.NewGuid().ToString("n"),
                ConnectionId: connectionId,
                Database: database,
                SqlProtected: _protector.Protect(sql),
                Key: key,
                LastUsedSeq: seq);
            entries.Add(entry);

            // The new entry holds the highest stamp, so with a limit of 2 and stamps 3 and 7
            // stored, adding 8 removes the entry stamped 3.
            while (entries.Count > _maxEntries)
            {
                var oldest = entries.MinBy(e => e.LastUsedSeq)!;
                entries.Remove(oldest);
            }

            await WriteAllAsync(path, entries, cancellationToken);
            return entry.QueryId;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RegisteredQuery?> FindAsync(string queryId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var path = await ResolvePathAsync(cancellationToken);
            var entries = await ReadAllAsync(path, cancellationToken);

            var index = entries.FindIndex(e => e.QueryId == queryId);
            if (index < 0)
            {
                return null;
            }

            // A lookup counts as use, so the file is rewritten even on a read; the list is
            // non-empty here because the ID was found.
            var seq = entries.Max(e => e.LastUsedSeq) + 1;
            entries[index] = entries[index] with { LastUsedSeq = seq };
            await WriteAllAsync(path, entries, cancellationToken);

            var entry = entries[index];
            return new RegisteredQuery(entry.QueryId, entry.ConnectionId, entry.Database, _protector.Unprotect(entry.SqlProtected));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string> ResolvePathAsync(CancellationToken ct)
    {
        if (_fixedFilePath is not null)
        {
            return _fixedFilePath;
        }
        var dir = await _paths.GetDataDirectoryAsync(ct);
        return Path.Combine(dir, "query-registry.json");
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the three values joined by newlines, 64 characters, so the key
    /// never holds the raw SQL.
    /// </summary>
    private static string DedupeKey(string connectionId, string database, string sql) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{connectionId}\n{database}\n{sql}")));

    private static async Task<List<Entry>> ReadAllAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return new List<Entry>();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var entries = await JsonSerializer.DeserializeAsync<List<Entry>>(stream, cancellationToken: ct);
            // A file holding JSON null also reads as empty, and the next write replaces it.
            return entries ?? new List<Entry>();
        }
        catch (JsonException)
        {
            // Corrupt file: start over with an empty registry.
            return new List<Entry>();
        }
    }

    private static async Task WriteAllAsync(string path, List<Entry> entries, CancellationToken ct)
    {
        // Writing a side file and moving it over the target leaves the previous file intact if
        // serialization fails.
        var tmp = path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, entries, WriteOptions, ct);
        }
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record Entry(
        string QueryId,
        string ConnectionId,
        string Database,
        string SqlProtected,
        string Key,
        long LastUsedSeq);
}
