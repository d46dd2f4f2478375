/*
 * Persists column review annotations in one JSON file shaped as connection id, then database name,
 * then a schema version plus a column list. Every public method holds one semaphore while it reads
 * the whole file. Save methods then change that in-memory map and write it all back. Scan results
 * and user decisions are merged into the same per-column records, each identified by
 * "schema.table.column" compared case-insensitively. Read methods turn those records into core
 * types.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreZo.Core.Annotations;

namespace WelreZo.Infrastructure.Annotations;

/// <summary>
/// Local JSON-backed column annotation store — a single file in the user profile, keyed by
/// connection id then database. All writes serialize through one gate (single process).
/// </summary>
public sealed class JsonColumnAnnotationStore : IColumnAnnotationStore
{
    /// <summary>
    /// Status values are written as enum names, so renaming an AnnotationStatus member changes what
    /// existing files must contain.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _filePath;
    /// <summary>
    /// A one-slot semaphore held from file read to file write, so two saves on this instance cannot
    /// interleave and overwrite each other's changes; it does not coordinate separate instances.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A caller-supplied path skips DefaultPath, so no directory is created and the parent folder
    /// must already exist before the first write.
    /// </summary>
    public JsonColumnAnnotationStore(string? filePath = null) => _filePath = filePath ?? DefaultPath();

    /// <summary>
    /// Creates the application-data folder as a side effect, since this runs during construction
    /// when no path is given.
    /// </summary>
    private static string DefaultPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "annotations.json");
    }

    // --- IColumnAnnotationStore ---
    public async Task<DatabaseReviewState> GetAsync(string connectionId, string database, CancellationToken ct = default)
    {
        // The wait sits outside try, so a cancelled wait never reaches finally and Release only
        // runs after the gate was actually taken.
        await _gate.WaitAsync(ct);
        try
        {
            var entry = Find(await ReadAllAsync(ct), connectionId, database);
            // A missing connection or database gives DatabaseReviewState.Empty rather than null.
            return entry == null ? DatabaseReviewState.Empty
                : new DatabaseReviewState(entry.SchemaVersion, entry.Columns.Select(ToEntry).ToList());
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyDictionary<string, string>> GetConfirmedMeaningsAsync(string connectionId, string database, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Keys are built the same way as in the save methods, and the ignore-case comparer
            // lets callers look up "dbo.users.email" for a stored "dbo.Users.Email".
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var entry = Find(await ReadAllAsync(ct), connectionId, database);
            // Only Confirmed columns with a non-blank meaning are returned; Flagged columns and
            // whitespace meanings are skipped.
            if (entry != null)
                foreach (var c in entry.Columns)
                    if (c.Status == AnnotationStatus.Confirmed && !string.IsNullOrWhiteSpace(c.Meaning))
                        map[$"{c.Schema}.{c.Table}.{c.Column}"] = c.Meaning!;
            return map;
        }
        finally { _gate.Release(); }
    }

    public async Task SaveScanAsync(string connectionId, string database, string schemaVersion, IReadOnlyList<ColumnRiskFlag> flags, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var all = await ReadAllAsync(ct);
            // A connection not yet in the file gets a fresh per-database map, which is attached to
            // the root map just before writing.
            var persisted = all.TryGetValue(connectionId, out var perDb) ? perDb : new Dictionary<string, PersistedDatabase>();

            // Only reviewed columns carry over a rescan; still-flagged entries are dropped and rebuilt
            // from the new flags, so stale guesses never survive. Keys compare case-insensitively,
            // so "dbo.Users.Email" and "DBO.users.email" are one column, and two stored columns
            // that differ only by case would make ToDictionary throw.
            var columnsByName = (persisted.TryGetValue(Key(database), out var existing) ? existing.Columns : new List<PersistedColumn>())
                .Where(c => c.Status != AnnotationStatus.Flagged)
                .ToDictionary(c => $"{c.Schema}.{c.Table}.{c.Column}", c => c, StringComparer.OrdinalIgnoreCase);

            var next = new List<PersistedColumn>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in flags)
            {
                var k = $"{f.Schema}.{f.Table}.{f.Column}"; seen.Add(k);
                // A prior decision keeps its Meaning and Status while the scan refreshes type,
                // guess and confidence; a column seen for the first time starts Flagged with no
                // meaning.
                next.Add(columnsByName.TryGetValue(k, out var prior)
                    ? prior with { DataType = f.DataType, Guess = f.Guess, Confidence = f.Confidence }
                    : new PersistedColumn(f.Schema, f.Table, f.Column, f.DataType, f.Guess, f.Confidence, null, AnnotationStatus.Flagged));
            }
            // Keep reviewed columns that the scan no longer reports.
            foreach (var (k, c) in columnsByName) if (!seen.Contains(k)) next.Add(c);

            // Replaces the whole database entry, so its schema version always becomes the one
            // passed to this scan.
            persisted[Key(database)] = new PersistedDatabase(schemaVersion, next);
            all[connectionId] = persisted;
            await WriteAllAsync(all, ct);
        }
        finally { _gate.Release(); }
    }

    public async Task SaveDecisionsAsync(string connectionId, string database, IReadOnlyList<ColumnDecision> decisions, CancellationToken ct = default)
    {
        // An empty list returns before taking the gate, so the file is neither read nor rewritten.
        if (decisions.Count == 0) return;
        await _gate.WaitAsync(ct);
        try
        {
            var all = await ReadAllAsync(ct);
            var persisted = all.TryGetValue(connectionId, out var perDb) ? perDb : new Dictionary<string, PersistedDatabase>();
            // Decisions for a database with no scan yet create an entry whose schema version stays
            // null until SaveScanAsync sets one.
            var db = persisted.TryGetValue(Key(database), out var existing) ? existing : new PersistedDatabase(null, new List<PersistedColumn>());
            var columns = db.Columns.ToDictionary(c => $"{c.Schema}.{c.Table}.{c.Column}", c => c, StringComparer.OrdinalIgnoreCase);

            foreach (var d in decisions)
            {
                var k = $"{d.Schema}.{d.Table}.{d.Column}";
                columns[k] = columns.TryGetValue(k, out var prior)
                    ? prior with { Meaning = d.Meaning, Status = d.Status }
                    : new PersistedColumn(d.Schema, d.Table, d.Column, string.Empty, null, 0, d.Meaning, d.Status);
            }

            // The with-expression keeps the existing SchemaVersion and swaps in only the merged
            // column list.
            persisted[Key(database)] = db with { Columns = columns.Values.ToList() };
            all[connectionId] = persisted;
            await WriteAllAsync(all, ct);
        }
        finally { _gate.Release(); }
    }

    // --- helpers ---
    private static string Key(string database) => database ?? string.Empty;

    /// <summary>
    /// Returns null when either the connection or the database level is missing.
    /// </summary>
    private static PersistedDatabase? Find(Dictionary<string, Dictionary<string, PersistedDatabase>> all, string connectionId, string database) =>
        all.TryGetValue(connectionId, out var perDb) && perDb.TryGetValue(Key(database), out var db) ? db : null;

    private static ColumnReviewEntry ToEntry(PersistedColumn c) =>
        new(c.Schema, c.Table, c.Column, c.DataType, c.Guess, c.Confidence, c.Meaning, c.Status);

    private async Task<Dictionary<string, Dictionary<string, PersistedDatabase>>> ReadAllAsync(CancellationToken ct)
    {
        // A missing file reads as an empty map, so the first save creates it; a file holding JSON
        // null is treated the same way.
        if (!File.Exists(_filePath)) return [];
        await using var stream = File.OpenRead(_filePath);
        // Malformed JSON throws out of the calling method, and its finally block still releases
        // the gate.
        var data = await JsonSerializer.DeserializeAsync<Dictionary<string, Dictionary<string, PersistedDatabase>>>(stream, JsonOptions, ct);
        return data ?? [];
    }

    private async Task WriteAllAsync(Dictionary<string, Dictionary<string, PersistedDatabase>> all, CancellationToken ct)
    {
        // Serializes to a sibling .tmp file first and then moves it over the target, so a failure
        // during serialization leaves the previous file untouched.
        var tmp = _filePath + ".tmp";
        await using (var stream = File.Create(tmp))
            await JsonSerializer.SerializeAsync(stream, all, JsonOptions, ct);
        File.Move(tmp, _filePath, overwrite: true);
    }

    // --- persisted shape ---
    private sealed record PersistedColumn(
        string Schema, string Table, string Column, string DataType,
        string? Guess, double Confidence, string? Meaning, AnnotationStatus Status);

    /// <summary>
    /// SchemaVersion is nullable because SaveDecisionsAsync can create a database entry before any
    /// scan has run.
    /// </summary>
    private sealed record PersistedDatabase(string? SchemaVersion, List<PersistedColumn> Columns);
}
