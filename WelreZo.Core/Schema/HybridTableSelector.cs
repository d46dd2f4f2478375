/*
 * Chooses which tables of a schema catalog to hand on for a question. SelectAsync returns the
 * whole catalog for small schemas. Otherwise it scores each table by how many question tokens
 * match its name, comment and column tokens. When that ranking is not decisive and both a provider
 * and credentials are given, it asks the LLM router to pick tables from a bounded candidate list,
 * memoizing the router's answers under a lock. The chosen base tables are then widened along
 * foreign keys up to FinalCap and returned in catalog order.
 */
using WelreZo.Core.Llm;
using WelreZo.Core.Text;

namespace WelreZo.Core.Schema;

/// <summary>
/// Cheap lexical scoring ranks tables; the LLM router and FK expansion run only
/// when they add information. Every fallback returns a schema — a question never dies here.
/// </summary>
public sealed class HybridTableSelector : ITableSelector
{
    // A table whose own name is hit is the strongest evidence a match exists; a comment, the
    // next; a column name often just echoes the question ("music_id" for "music").
    private const int NameWeight = 3;
    private const int CommentWeight = 2;
    private const int ColumnWeight = 1;

    /// <summary>
    /// Holds options normalized by the constructor, so MaxBaseTables is at most FinalCap.
    /// </summary>
    private readonly TableSelectorOptions _options;

    /// <summary>
    /// Memo of router results, keyed by the question + candidate shape + cap. Bounded FIFO; a full
    /// catalog never expires on its own, so without this every retry and every re-ask of a seen
    /// question cost a router round-trip and a growing slice of output tokens.
    /// </summary>
    private const int MaxRouteMemoEntries = 256;

    /// <summary>
    /// Caps shared by the router summaries: at most 12 columns and 12 referenced tables per
    /// candidate, and comments cut to 512 characters.
    /// </summary>
    public const int RouterColumnLimit = 12;
    public const int RouterCommentLimit = 512;

    /// <summary>
    /// Guards both the dictionary and the queue, which must change together; the queue records
    /// insertion order for eviction.
    /// </summary>
    private readonly object _routeMemoLock = new();
    private readonly Dictionary<string, IReadOnlyList<string>> _routeMemo = new(StringComparer.Ordinal);
    private readonly Queue<string> _routeMemoOrder = new();

    public HybridTableSelector(TableSelectorOptions? options = null)
    {
        var o = options ?? new TableSelectorOptions();
        // ExpandForeignKeys keeps every base table before admitting neighbours and never trims
        // them, so a base set larger than FinalCap would overflow it; e.g. MaxBaseTables 10 with
        // FinalCap 6 becomes 6.
        if (o.MaxBaseTables > o.FinalCap)
        {
            o = o with { MaxBaseTables = o.FinalCap };
        }
        _options = o;
    }

    public async Task<TableSelection> SelectAsync(
        string question,
        SchemaCatalog catalog,
        ILlmProvider? provider,
        LlmCredentials? credentials,
        CancellationToken ct = default)
    {
        // Taken before any filtering so the selection reports the size of the source catalog.
        var sourceCount = catalog.TableCount;

        // Small schema — break-even is observed, not assumed.
        if (sourceCount <= _options.SmallSchemaThreshold)
        {
            return Full(catalog, TableSelectionMethod.FullSchema);
        }

        var scored = ScoreTables(question, catalog);
        // Only the top MaxBaseTables entries count, since only those would be kept; a strong table
        // ranked below them does not help.
        var hasStrong = scored.Take(_options.MaxBaseTables).Any(static s => s.Strong);

        // Lexical scoring decides on its own when it is decisive.
        var lexicalSufficient = scored.Count > 0
            && scored.Count <= _options.MaxBaseTables
            && hasStrong;

        IReadOnlyList<TableSchema> baseTables;
        var method = TableSelectionMethod.Keyword;

        // The router runs only when there are no hits, too many hits, or no strong hit among the
        // top ones. E.g. with MaxBaseTables 5, three hits with one matched by name stay
        // keyword-only.
        if (provider is not null && credentials is not null && !lexicalSufficient)
        {
            var routed = await TryRouteAsync(question, scored, catalog, provider, credentials, ct).ConfigureAwait(false);
            if (routed.Count > 0)
            {
                // Router picks come first, and the keyword top entries fill any remaining slots up
                // to MaxBaseTables, with duplicates dropped by qualified name.
                baseTables = Merge(routed, TopKeyword(scored), _options.MaxBaseTables);
                method = TableSelectionMethod.LlmRouted;
            }
            else
            {
                baseTables = TopKeyword(scored);
            }
        }
        else
        {
            baseTables = TopKeyword(scored);
        }

        // Happens when nothing scored and the router was skipped, failed or resolved no names.
        if (baseTables.Count == 0)
        {
            return Full(catalog, TableSelectionMethod.FullSchema);
        }

        var expanded = ExpandForeignKeys(baseTables, catalog);
        return new TableSelection(
            new SchemaCatalog(expanded),
            method,
            sourceCount,
            expanded.Select(static t => t.QualifiedName).ToList());
    }

    /// <summary>
    /// ScoreTables has already sorted the list, so this is the top N by score, with catalog order
    /// breaking ties.
    /// </summary>
    private List<TableSchema> TopKeyword(List<ScoredTable> scored) =>
        scored.Take(_options.MaxBaseTables).Select(static s => s.Table).ToList();

    /// <summary>
    /// Up to RouterInputLimit candidates for the selection prompt: every table lexical scoring
    /// touched first, then the rest of the catalog. A low-token miss must not drop the answer table.
    /// </summary>
    private List<TableSchema> BuildRouterCandidates(List<ScoredTable> scored, SchemaCatalog catalog)
    {
        // Three passes fill the list in turn, and each stops once the limit is reached; seen keeps
        // a table from appearing twice.
        var limit = _options.RouterInputLimit;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<TableSchema>(Math.Min(limit, catalog.Tables.Count));

        foreach (var item in scored)
        {
            if (ordered.Count >= limit) return ordered;
            if (seen.Add(item.Table.QualifiedName)) ordered.Add(item.Table);
        }

        // Then the FK neighbours of the lexical hits, ahead of the rest of the catalog.
        if (scored.Count > 0)
        {
            // Every table that scored at all, not just the top ones.
            var hits = new HashSet<string>(scored.Select(static s => s.Table.QualifiedName),
                StringComparer.OrdinalIgnoreCase);

            // Collects the tables the hits reference and the tables that reference a hit; hits
            // that land here are filtered out later by seen.
            var joinPool = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in scored)
            {
                foreach (var fk in item.Table.ForeignKeys)
                {
                    // Built as "RefSchema.RefTable", so it only matches a table whose
                    // QualifiedName has that same form.
                    joinPool.Add($"{fk.RefSchema}.{fk.RefTable}");
                }
            }

            foreach (var t in catalog.Tables)
            {
                foreach (var fk in t.ForeignKeys)
                {
                    if (hits.Contains($"{fk.RefSchema}.{fk.RefTable}"))
                    {
                        joinPool.Add(t.QualifiedName);
                        break;
                    }
                }
            }

            // Walks catalog order rather than set order, so the candidate list is deterministic.
            foreach (var t in catalog.Tables)
            {
                if (ordered.Count >= limit) return ordered;
                if (joinPool.Contains(t.QualifiedName) && seen.Add(t.QualifiedName)) ordered.Add(t);
            }
        }

        // The rest of the catalog fills the remaining slots, in catalog order.
        foreach (var t in catalog.Tables)
        {
            if (ordered.Count >= limit) break;
            if (seen.Add(t.QualifiedName)) ordered.Add(t);
        }

        return ordered;
    }

    /// <summary>
    /// Primary entries win their slots first; names are compared case-insensitively and nothing is
    /// added past cap.
    /// </summary>
    private static List<TableSchema> Merge(IReadOnlyList<TableSchema> primary, IReadOnlyList<TableSchema> secondary, int cap)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<TableSchema>(Math.Min(cap, primary.Count + secondary.Count));
        foreach (var t in primary.Concat(secondary))
        {
            if (merged.Count >= cap) break;
            if (seen.Add(t.QualifiedName)) merged.Add(t);
        }
        return merged;
    }

    /// <summary>
    /// The selected-names list is every table in the catalog.
    /// </summary>
    private static TableSelection Full(SchemaCatalog catalog, TableSelectionMethod method) =>
        new(catalog, method, catalog.TableCount, catalog.Tables.Select(static t => t.QualifiedName).ToList());

    // ------------------------------------------------------------------ scoring

    private static List<ScoredTable> ScoreTables(string question, SchemaCatalog catalog)
    {
        var tokens = TurkishText.Tokenize(question);
        var scored = new List<ScoredTable>();
        // With no tokens nothing scores; SelectAsync then routes from plain catalog order or falls
        // back to the full schema.
        if (tokens.Count == 0) return scored;

        // Number-only tokens still add to the score but cannot make a table strong, so a bare "5"
        // that matches a name token is not decisive.
        var strongQ = tokens.Where(static t => !IsAllDigits(t)).ToList();

        for (var i = 0; i < catalog.Tables.Count; i++)
        {
            var table = catalog.Tables[i];
            var (score, strong) = ScoreTable(tokens, strongQ, table);
            if (score > 0)
            {
                // The catalog index is kept for the tie-break in the sort below.
                scored.Add(new ScoredTable(table, score, strong, i));
            }
        }

        // Stable order: score desc, catalog order breaks ties so the fallback ("first N") is deterministic.
        scored.Sort(static (a, b) => b.Score == a.Score ? a.Index.CompareTo(b.Index) : b.Score.CompareTo(a.Score));
        return scored;
    }

    private static (int Score, bool Strong) ScoreTable(
        IReadOnlyList<string> q, IReadOnlyList<string> strongQ, TableSchema table)
    {
        var nameTokens = TurkishText.Tokenize(table.Name);
        var commentTokens = TurkishText.Tokenize(table.Comment);
        var columnTokens = new List<string>();
        foreach (var c in table.Columns)
        {
            columnTokens.AddRange(TurkishText.Tokenize(c.Name));
            columnTokens.AddRange(TurkishText.Tokenize(c.Comment));
        }

        // Each question token counts at most once per category, but one token may count in all
        // three. E.g. one name hit, one comment hit and two column hits give 1*3 + 1*2 + 2*1 = 7.
        var nameHits = CountMatches(q, nameTokens);
        var commentHits = CountMatches(q, commentTokens);
        var columnHits = CountMatches(q, columnTokens);

        var score = nameHits * NameWeight + commentHits * CommentWeight + columnHits * ColumnWeight;
        // Strong needs a non-digit token matching the table name or comment; column matches alone
        // never make a table strong.
        var strong = strongQ.Count > 0
            && CountMatches(strongQ, nameTokens) + CountMatches(strongQ, commentTokens) > 0;
        return (score, strong);
    }

    /// <summary>
    /// Checks ASCII 0 to 9 only; an empty token counts as all digits.
    /// </summary>
    private static bool IsAllDigits(string token)
    {
        foreach (var c in token)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>How many of <paramref name="q"/>'s tokens match at least one of <paramref name="schemaTokens"/>.</summary>
    private static int CountMatches(IReadOnlyList<string> q, IReadOnlyList<string> schemaTokens)
    {
        // Skips the scan when the table has no tokens in this category.
        if (schemaTokens.Count == 0) return 0;
        var hits = 0;
        foreach (var qt in q)
        {
            foreach (var st in schemaTokens)
            {
                if (TurkishText.TokensMatch(qt, st))
                {
                    hits++;
                    break;
                }
            }
        }
        return hits;
    }

    // ------------------------------------------------------------------ LLM router

    private async Task<IReadOnlyList<TableSchema>> TryRouteAsync(
        string question, List<ScoredTable> scored, SchemaCatalog catalog, ILlmProvider provider,
        LlmCredentials credentials, CancellationToken ct)
    {
        // Each candidate is reduced to its name, a trimmed comment, a column summary and a
        // reference summary before the router sees it.
        var candidates = BuildRouterCandidates(scored, catalog)
            .Select(t => new TableRouteCandidate(
                t.QualifiedName,
                TrimRouterComment(t.Comment),
                BuildColumnSummary(t),
                BuildReferenceSummary(t)))
            .ToList();

        // The key covers the candidate summaries, so a changed catalog or a different lexical
        // ranking produces a different key.
        var memoKey = ComputeRouteMemoKey(question, candidates, _options.MaxBaseTables);
        // Cached names are resolved against the current catalog again, so a table missing from it
        // is simply skipped.
        if (TryGetMemoizedRoute(memoKey) is { } cachedNames)
        {
            return ResolveNames(cachedNames, catalog);
        }

        IReadOnlyList<string> list;
        try
        {
            var routed = await provider.SelectTablesAsync(question, candidates, _options.MaxBaseTables, credentials, ct)
                .ConfigureAwait(false);
            list = routed.Tables;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Router down or misconfigured. Fall through to lexical ranking, not an error.
            return [];
        }

        var resolved = ResolveNames(list, catalog);

        // Only non-empty results are stored, so an empty answer leads to a new router call on the
        // next ask.
        if (resolved.Count > 0)
            MemoizeRoute(memoKey, resolved.Select(static t => t.QualifiedName).ToList());

        return resolved;
    }

    /// <summary>
    /// Returns null on a miss.
    /// </summary>
    private IReadOnlyList<string>? TryGetMemoizedRoute(string key)
    {
        lock (_routeMemoLock)
        {
            return _routeMemo.TryGetValue(key, out var names) ? names : null;
        }
    }

    private void MemoizeRoute(string key, IReadOnlyList<string> qualifiedNames)
    {
        lock (_routeMemoLock)
        {
            // If another call stored this key first, its entry is kept and the key is not queued
            // twice.
            if (!_routeMemo.TryAdd(key, qualifiedNames))
                return;

            _routeMemoOrder.Enqueue(key);

            // Evicts the oldest keys first; with 256 entries stored, the 257th insertion drops the
            // first key inserted.
            while (_routeMemo.Count > MaxRouteMemoEntries && _routeMemoOrder.TryDequeue(out var drop))
            {
                _routeMemo.Remove(drop);
            }
        }
    }

    private static string ComputeRouteMemoKey(string question, IReadOnlyList<TableRouteCandidate> candidates, int maxTables)
    {
        var sb = new System.Text.StringBuilder();
        // The question goes in normalized, followed by the cap, so the same question with a
        // different MaxBaseTables gets its own entry.
        sb.Append(QuestionNormalizer.Normalize(question)).Append('\n');
        sb.Append(maxTables).Append('\n');
        foreach (var c in candidates)
        {
            sb.Append(c.QualifiedName).Append('|').Append(c.Comment ?? "\u0000");
            if (c.Columns is { Count: > 0 } cols)
            {
                sb.Append("|c:").AppendJoin(',', cols);
            }
            if (c.References is { Count: > 0 } refs)
            {
                sb.Append("|r:").AppendJoin(',', refs);
            }
            sb.Append('\n');
        }

        // Hashing gives a fixed-length key however long the candidate text grows.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Orders primary-key columns first, then foreign-key columns, then the rest, keeping catalog
    /// order within each group because LINQ ordering is stable; primary keys are tagged "[PK]".
    /// </summary>
    public static IReadOnlyList<string> BuildColumnSummary(TableSchema table)
    {
        var fkColumns = table.ForeignKeys
            .Select(static fk => fk.Column)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return table.Columns
            .OrderByDescending(static c => c.IsPrimaryKey)
            .ThenByDescending(c => fkColumns.Contains(c.Name))
            .Take(RouterColumnLimit)
            .Select(static c => c.IsPrimaryKey ? $"{c.Name} [PK]" : c.Name)
            .ToList();
    }

    /// <summary>
    /// Lists distinct referenced tables sorted ordinally, so the summary and the memo key do not
    /// depend on foreign-key order.
    /// </summary>
    public static IReadOnlyList<string> BuildReferenceSummary(TableSchema table) =>
        table.ForeignKeys
            .Select(static fk => $"{fk.RefSchema}.{fk.RefTable}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.Ordinal)
            .Take(RouterColumnLimit)
            .ToList();

    /// <summary>
    /// Truncates to the first 512 characters; null and shorter comments pass through unchanged.
    /// </summary>
    public static string? TrimRouterComment(string? comment) =>
        comment is null || comment.Length <= RouterCommentLimit ? comment : comment[..RouterCommentLimit];

    /// <summary>Resolve router names, including an unqualified-name fallback.</summary>
    private IReadOnlyList<TableSchema> ResolveNames(IReadOnlyList<string> names, SchemaCatalog catalog)
    {
        var resolved = new List<TableSchema>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // Trimmed so that padding around a returned name does not defeat the match.
            var table = FindTable(catalog, name.Trim());
            // Drops unknown names and repeats, and stops at MaxBaseTables whatever the router
            // returned.
            if (table is not null && seen.Add(table.QualifiedName))
            {
                resolved.Add(table);
                if (resolved.Count >= _options.MaxBaseTables)
                {
                    break;
                }
            }
        }
        return resolved;
    }

    private static TableSchema? FindTable(SchemaCatalog catalog, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // An exact qualified match, ignoring case, is tried first.
        var byQualified = catalog.Tables.FirstOrDefault(t =>
            string.Equals(t.QualifiedName, name, StringComparison.OrdinalIgnoreCase));
        if (byQualified is not null)
        {
            return byQualified;
        }

        // Accept an unqualified name only when it is unambiguous.
        var byName = catalog.Tables.Where(t =>
            string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        // E.g. if two schemas both hold "orders", the bare name resolves to nothing and is
        // dropped.
        return byName.Count == 1 ? byName[0] : null;
    }

    // ------------------------------------------------------------------ FK expansion

    /// <summary>
    /// Pull in tables needed to join the base tables: tables the base tables reference (their
    /// lookups), and child tables that reference them (their fact rows). Bounded by FinalCap.
    /// </summary>
    private IReadOnlyList<TableSchema> ExpandForeignKeys(IReadOnlyList<TableSchema> baseTables, SchemaCatalog catalog)
    {
        // References to tables outside the catalog are ignored.
        var inCatalog = new HashSet<string>(catalog.Tables.Select(static t => t.QualifiedName), StringComparer.OrdinalIgnoreCase);
        var baseNames = baseTables.Select(static t => t.QualifiedName).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var outgoing = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // tables base reference
        foreach (var t in baseTables)
        {
            foreach (var fk in t.ForeignKeys)
            {
                var refName = $"{fk.RefSchema}.{fk.RefTable}";
                if (inCatalog.Contains(refName) && !baseNames.Contains(refName))
                {
                    outgoing.Add(refName);
                }
            }
        }

        var incoming = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // tables referencing base
        foreach (var t in catalog.Tables)
        {
            // Tables already base or already pulled in as referenced tables are not counted again
            // as referencing tables.
            if (baseNames.Contains(t.QualifiedName) || outgoing.Contains(t.QualifiedName))
            {
                continue;
            }
            foreach (var fk in t.ForeignKeys)
            {
                if (baseNames.Contains($"{fk.RefSchema}.{fk.RefTable}"))
                {
                    incoming.Add(t.QualifiedName);
                    break;
                }
            }
        }

        // Base tables are kept unconditionally; only neighbours compete for the room left under
        // FinalCap.
        var keep = new HashSet<string>(baseNames, StringComparer.OrdinalIgnoreCase);
        // Referenced tables first, then referencing tables, until FinalCap is reached.
        AdmitNeighbours(catalog, outgoing, keep);
        // Runs after the referenced tables, so referencing tables get only the room those leave.
        AdmitNeighbours(catalog, incoming, keep);

        // Preserve original catalog order so prompts are stable run to run.
        return catalog.Tables.Where(t => keep.Contains(t.QualifiedName)).ToList();
    }

    /// <summary>
    /// Admits candidates in catalog order, checking the cap before each table. E.g. FinalCap 8 with
    /// 5 base tables and 4 referenced tables admits the first 3 of them in catalog order, leaving
    /// no room for referencing tables.
    /// </summary>
    private void AdmitNeighbours(SchemaCatalog catalog, HashSet<string> candidates, HashSet<string> keep)
    {
        if (candidates.Count == 0)
        {
            return;
        }
        foreach (var t in catalog.Tables)
        {
            if (keep.Count >= _options.FinalCap)
            {
                return;
            }
            if (candidates.Contains(t.QualifiedName))
            {
                keep.Add(t.QualifiedName);
            }
        }
    }

    // ------------------------------------------------------------------ types

    private sealed record ScoredTable(TableSchema Table, int Score, bool Strong, int Index);
}
