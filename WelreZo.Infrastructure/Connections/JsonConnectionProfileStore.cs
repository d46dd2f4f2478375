using System.Text.Json;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Core.Storage;

namespace WelreZo.Infrastructure.Connections;

/// <summary>
/// Persists connection profiles to a single JSON file under the per-account data directory. The connection string —
/// the only field that may carry credentials — is stored protected with the platform's <see cref="ISecretProtector"/>;
/// everything else is stored in the clear. Each account gets its own <c>connections.json</c>, resolved through
/// <see cref="IAccountDataPaths"/>, so profiles never leak between workspaces; the <c>filePath</c> constructor stays
/// for standalone use and tests.
/// </summary>
public sealed class JsonConnectionProfileStore : IConnectionProfileStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly ISecretProtector _protector;
    private readonly IAccountDataPaths? _paths;
    private readonly string? _fixedFilePath;
    /// <summary>
    /// One-slot gate serialises the read-modify-write in Save and Delete within this instance, so
    /// two saves cannot drop each other's change.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonConnectionProfileStore(ISecretProtector protector, IAccountDataPaths paths)
    {
        _protector = protector;
        _paths = paths;
    }

    public JsonConnectionProfileStore(ISecretProtector protector, string? filePath = null)
    {
        _protector = protector;
        _fixedFilePath = filePath ?? DefaultPath();
    }

    /// <summary>
    /// The file this store reads and writes for the current account. With <see cref="IAccountDataPaths"/> wired this is
    /// recomputed on every call (the active account can change at runtime); otherwise it is the fixed path.
    /// </summary>
    private async Task<string> ResolvePathAsync(CancellationToken ct)
    {
        if (_fixedFilePath is not null)
        {
            return _fixedFilePath;
        }

        // Only the IAccountDataPaths constructor leaves the fixed path null, so _paths is set
        // whenever this line runs.
        return Path.Combine(await _paths!.GetDataDirectoryAsync(ct), "connections.json");
    }

    private static string DefaultPath()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo");
        // The folder is created here because File.Create on the temp file fails if its directory
        // is missing.
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "connections.json");
    }

    public async Task<IReadOnlyList<ConnectionProfile>> GetAllAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The path is resolved inside the gate so one operation reads and writes the same
            // account's file even if the active account changes meanwhile.
            var path = await ResolvePathAsync(ct);
            return await ReadAllAsync(path, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ConnectionProfile?> FindAsync(string id, CancellationToken ct = default)
    {
        // Reads the whole file through the gate; there is no index, so lookups are linear.
        var all = await GetAllAsync(ct);
        return all.FirstOrDefault(p => p.Id == id);
    }

    public async Task SaveAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var path = await ResolvePathAsync(ct);
            var profiles = (await ReadAllAsync(path, ct)).ToList();
            // Removing by Id before adding makes Save an upsert and keeps Ids unique, though the
            // saved profile moves to the end of the list.
            profiles.RemoveAll(p => p.Id == profile.Id);
            profiles.Add(profile);
            await WriteAllAsync(path, profiles, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var path = await ResolvePathAsync(ct);
            var profiles = (await ReadAllAsync(path, ct)).ToList();
            profiles.RemoveAll(p => p.Id == id);
            await WriteAllAsync(path, profiles, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<ConnectionProfile>> ReadAllAsync(string filePath, CancellationToken ct)
    {
        if (!File.Exists(filePath))
        {
            // A missing file is an empty store, so the first save creates it.
            return [];
        }

        await using var stream = File.OpenRead(filePath);
        // A file holding JSON null deserialises to null and is read as empty.
        var records = await JsonSerializer.DeserializeAsync<List<PersistedProfile>>(stream, cancellationToken: ct)
            ?? [];
        // Every record is unprotected on read, so one that cannot be unprotected makes the whole
        // read fail.
        return records.Select(Decrypt).ToList();
    }

    private async Task WriteAllAsync(
        string filePath,
        IEnumerable<ConnectionProfile> profiles,
        CancellationToken ct)
    {
        var records = profiles.Select(Encrypt).ToList();

        // Write to a sibling temp file and move it into place, so a crash mid-write can't truncate the store.
        var tmp = filePath + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, records, WriteOptions, ct);
        }

        // Overwrite replaces the old file in one move, so readers see either the old or the new
        // list.
        File.Move(tmp, filePath, overwrite: true);
    }

    private PersistedProfile Encrypt(ConnectionProfile profile) =>
        new(profile.Id, profile.Name, profile.Engine, _protector.Protect(profile.ConnectionString), profile.RowLimit, profile.TimeoutSeconds);

    private ConnectionProfile Decrypt(PersistedProfile record) => new()
    {
        Id = record.Id,
        Name = record.Name,
        Engine = record.Engine,
        ConnectionString = _protector.Unprotect(record.ConnectionStringEncrypted),

        // Rows written before these existed come back null — and null reads as "unset", so they inherit the default
        // rather than a stale value of their own.
        RowLimit = QueryLimits.NormalizeMaxRows(record.RowLimit),
        TimeoutSeconds = QueryLimits.NormalizeTimeoutSeconds(record.TimeoutSeconds),
    };

    private sealed record PersistedProfile(
        string Id,
        string Name,
        DatabaseEngine Engine,
        string ConnectionStringEncrypted,
        int? RowLimit = null,
        int? TimeoutSeconds = null);
}
