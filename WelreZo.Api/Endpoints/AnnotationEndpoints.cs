/*
 * Serves a connection's column risk annotations behind the schema-explore capability: reading
 * stored state, scanning the schema for risky columns, saving column decisions, and previewing a
 * column's values. Every handler first loads the connection profile and returns 404 if it is
 * missing. A scan reads the cached schema, drops infrastructure tables, runs the risk scanner, and
 * saves its flags with a fingerprint of the scanned columns. It then returns the state re-read
 * from the store. A peek finds the column in the cached catalog, builds an engine-specific SQL
 * statement that lists distinct values, passes it through the SQL safety guard, and runs it with a
 * fixed row limit and timeout.
 */
using WelreZo.Api.Security;
using WelreZo.Api.Contracts;
using WelreZo.Core.Annotations;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Core.Schema;

namespace WelreZo.Api.Endpoints;

public static class AnnotationEndpoints
{
    /// <summary>
    /// Used twice: as the limit written into the peek SQL and as the row limit given to the
    /// executor.
    /// </summary>
    private const int PeekRowLimit = 50;
    private const int PeekTimeoutSeconds = 15;

    public static IEndpointRouteBuilder MapAnnotationEndpoints(this IEndpointRouteBuilder app)
    {
        // The empty prefix leaves each route string below unchanged, and the capability
        // requirement applies to every endpoint mapped on this group.
        var g = app.MapGroup(string.Empty).RequireCapability(CapabilityIds.SchemaExplore, "Şema inceleme yetkiniz yok. Sorularınızı Sorgu ekranından doğal dille sorabilirsiniz.");

        g.MapGet("/api/connections/{id}/risks", async (
            string id, string? database,
            IConnectionProfileStore store, IColumnAnnotationStore annotations,
            CancellationToken ct) =>
        {
            var profile = await store.FindAsync(id, ct);
            if (profile is null)
                return ApiResults.Fail(404, $"Bağlantı bulunamadı: {id}");
            // The database query value may be null and is passed to the store unchanged.
            var state = await annotations.GetAsync(id, database, ct);
            return ApiResults.Ok(state);
        });

        g.MapPost("/api/connections/{id}/risks/scan", async (
            string id, string? database, string? language,
            IConnectionProfileStore store, ISchemaService schema, ISchemaRiskScanner scanner,
            IColumnAnnotationStore annotations, CancellationToken ct) =>
        {
            var profile = await store.FindAsync(id, ct);
            if (profile is null)
                return ApiResults.Fail(404, $"Bağlantı bulunamadı: {id}");

            SchemaCatalog catalog;
            try
            {
                // Uses the cached schema (forceRefresh: false); a scan never forces a fresh read of the
                // database.
                catalog = await schema.GetSchemaAsync(profile, database, forceRefresh: false, ct);
            }
            catch (Exception ex)
            {
                // A failed schema read becomes a 502 that carries the exception message, and the
                // scanner is not called.
                return ApiResults.Fail(502, $"Şema okunamadı: {ex.Message}");
            }

            // Infrastructure tables are removed before scanning and before fingerprinting, so the
            // saved fingerprint describes only the tables that were scanned.
            catalog = InfrastructureTables.WithoutInfrastructure(catalog);
            try
            {
                var scan = await scanner.ScanSchemaRisksAsync(catalog, Core.Llm.LlmCredentials.None, language, ct);
                await annotations.SaveScanAsync(id, database, SchemaFingerprint(catalog), scan.Flags, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown by the catch above, so only other scan or save failures
                // reach this line and are mapped by LlmErrorMapping.
                return LlmErrorMapping.ToFailureResult(ex);
            }

            // Returns the state as stored after the save, in the same form as the GET risks
            // endpoint.
            return ApiResults.Ok(await annotations.GetAsync(id, database, ct));
        });

        g.MapPost("/api/connections/{id}/annotations", async (
            string id, SaveAnnotationsRequest req,
            IConnectionProfileStore store, IColumnAnnotationStore annotations, CancellationToken ct) =>
        {
            var profile = await store.FindAsync(id, ct);
            if (profile is null)
                return ApiResults.Fail(404, $"Bağlantı bulunamadı: {id}");

            // Decisions are checked before anything is written, so one invalid entry rejects the
            // whole request and nothing is saved.
            var error = ValidateDecisions(req.Decisions);
            if (error is not null)
                return ApiResults.Fail(400, error);

            // Here the database comes from the request body, not from the query string.
            await annotations.SaveDecisionsAsync(id, req.Database, req.Decisions, ct);
            return ApiResults.Ok(await annotations.GetAsync(id, req.Database, ct));
        });

        g.MapPost("/api/connections/{id}/columns/peek", async (
            string id, PeekColumnRequest req,
            IConnectionProfileStore store, ISchemaService schema, ISqlSafetyGuard guard,
            IEnumerable<IQueryExecutor> executors, CancellationToken ct) =>
        {
            var profile = await store.FindAsync(id, ct);
            if (profile is null)
                return ApiResults.Fail(404, $"Bağlantı bulunamadı: {id}");

            SchemaCatalog catalog;
            try
            {
                catalog = await schema.GetSchemaAsync(profile, req.Database, forceRefresh: false, ct);
            }
            catch (Exception ex)
            {
                return ApiResults.Fail(502, $"Şema okunamadı: {ex.Message}");
            }
            // Only names found in the catalog reach the SQL. BuildPeekSql receives the catalog's
            // table and column objects, so the catalog's spelling is used, not the request's
            // casing.
            var (table, column) = Resolve(catalog, req.Schema, req.Table, req.Column);
            if (table is null || column is null)
                return ApiResults.Fail(400, $"Kolon bulunamadı: {req.Schema}.{req.Table}.{req.Column}");

            // If several executors are registered for the same engine, the first one is used.
            var executor = executors.FirstOrDefault(e => e.Engine == profile.Engine);
            if (executor is null)
                return ApiResults.Fail(502, $"Bu motor için çalıştırıcı yok: {profile.Engine}");

            var sql = BuildPeekSql(profile.Engine, table, column);
            // The generated SQL still goes through the guard. A rejection returns 400 with the
            // guard's reason, or a default message if the reason is null.
            var safety = guard.Validate(sql, profile.Engine);
            if (!safety.IsAllowed)
                return ApiResults.Fail(400, safety.Reason ?? "Güvenli olmayan SQL reddedildi.");

            try
            {
                var result = await executor.ExecuteAsync(profile, sql, PeekRowLimit,
                    PeekTimeoutSeconds, req.Database, ct);
                // Keeps only the first cell of each row. An empty row or a null cell gives null,
                // and any other value is turned into a string with ToString.
                var values = result.Rows.Select(r => r.Count > 0 ? r[0]?.ToString() : null).ToList();
                return ApiResults.Ok(new PeekColumnResult(values, result.Truncated));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Execution failures other than cancellation become 502 with the exception
                // message.
                return ApiResults.Fail(502, ex.Message);
            }
        });

        return app;
    }

    /// <summary>
    /// Returns the first error message found, or null when every decision names a schema, table and
    /// column. A null or empty list is rejected.
    /// </summary>
    private static string? ValidateDecisions(IReadOnlyList<ColumnDecision> decisions)
    {
        if (decisions is null || decisions.Count == 0)
            return "En az bir kolon kararı gerekli.";
        foreach (var d in decisions)
        {
            if (string.IsNullOrWhiteSpace(d.Schema) || string.IsNullOrWhiteSpace(d.Table)
                || string.IsNullOrWhiteSpace(d.Column))
                return "Her karar için şema, tablo ve kolon adı gerekli.";
        }
        return null;
    }

    /// <summary>
    /// Table and column names are matched ordinally and ignore case, and the first match wins. If
    /// either the table or the column is missing, both results are null.
    /// </summary>
    private static (TableSchema? Table, ColumnSchema? Column) Resolve(
        SchemaCatalog catalog, string schema, string table, string column)
    {
        var t = catalog.Tables.FirstOrDefault(tb =>
            string.Equals(tb.Schema, schema, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(tb.Name, table, StringComparison.OrdinalIgnoreCase));
        if (t is null)
            return (null, null);
        var c = t.Columns.FirstOrDefault(cn =>
            string.Equals(cn.Name, column, StringComparison.OrdinalIgnoreCase));
        return c is null ? (null, null) : (t, c);
    }

    /// <summary>
    /// Every branch selects the column's distinct non-null values, sorted, and capped at
    /// PeekRowLimit. SQL Server uses TOP with brackets, MySQL uses LIMIT with backticks, Oracle
    /// uses FETCH FIRST with double quotes, and any other engine uses LIMIT with double quotes.
    /// </summary>
    private static string BuildPeekSql(DatabaseEngine engine, TableSchema table, ColumnSchema column)
    {
        return engine switch
        {
            DatabaseEngine.SqlServer =>
                $"SELECT DISTINCT TOP ({PeekRowLimit}) {Bracket(column.Name)} " +
                $"FROM {Bracket(table.Schema)}.{Bracket(table.Name)} " +
                $"WHERE {Bracket(column.Name)} IS NOT NULL ORDER BY {Bracket(column.Name)}",
            DatabaseEngine.MySql =>
                $"SELECT DISTINCT {Backtick(column.Name)} " +
                $"FROM {Backtick(table.Schema)}.{Backtick(table.Name)} " +
                $"WHERE {Backtick(column.Name)} IS NOT NULL ORDER BY {Backtick(column.Name)} LIMIT {PeekRowLimit}",
            DatabaseEngine.Oracle =>
                $"SELECT DISTINCT {Quote(column.Name)} " +
                $"FROM {Quote(table.Schema)}.{Quote(table.Name)} " +
                $"WHERE {Quote(column.Name)} IS NOT NULL ORDER BY {Quote(column.Name)} " +
                $"FETCH FIRST {PeekRowLimit} ROWS ONLY",
            _ =>
                $"SELECT DISTINCT {Quote(column.Name)} " +
                $"FROM {Quote(table.Schema)}.{Quote(table.Name)} " +
                $"WHERE {Quote(column.Name)} IS NOT NULL ORDER BY {Quote(column.Name)} LIMIT {PeekRowLimit}"
        };
    }

    /// <summary>
    /// Each quoter doubles its own closing delimiter inside the name. For example, a column named
    /// a]b becomes [a]]b], so the name cannot end the quoted identifier early.
    /// </summary>
    private static string Bracket(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    private static string Backtick(string identifier) => "`" + identifier.Replace("`", "``") + "`";

    private static string SchemaFingerprint(SchemaCatalog catalog)
    {
        // Builds one line per column in the form schema.table.column:type and sorts the lines
        // ordinally, so the order of tables or columns in the catalog does not change the hash.
        var lines = catalog.Tables
            .SelectMany(t => t.Columns.Select(c => $"{t.Schema}.{t.Name}.{c.Name}:{c.DataType}"))
            .OrderBy(s => s, StringComparer.Ordinal);
        var joined = string.Join("\n", lines);
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined));
        // Only the first 8 bytes of the SHA-256 digest are kept, giving 16 lowercase hex
        // characters. Adding, renaming or retyping any column changes the result.
        return Convert.ToHexString(bytes, 0, 8).ToLowerInvariant();
    }
}
