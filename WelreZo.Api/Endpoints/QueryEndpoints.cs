using WelreZo.Api.Contracts;
using WelreZo.Api.Security;
using WelreZo.Core.Annotations;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Llm;
using WelreZo.Core.Querying;
using WelreZo.Core.Schema;
using WelreZo.Core.Telemetry;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// The natural-language question flow: running registered or hand-written SQL,
/// verifying an answer, and turning a question into SQL that is checked, run and,
/// if it fails, repaired once.
/// </summary>
public static class QueryEndpoints
{
    public static IEndpointRouteBuilder MapQueryEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/connections/{id}/run", async (string id, RunSqlRequest req, IConnectionProfileStore store, ISqlSafetyGuard guard,
            IEnumerable<IQueryExecutor> executors, IQueryRegistry registry, CapabilityGate gate, ITelemetry telemetry, HttpContext http, CancellationToken ct) =>
        {
            var profile = await store.FindAsync(id, ct);
            if (profile is null)
            {
                return ApiResults.Fail(404, "Bağlantı bulunamadı: " + id);
            }

            string sql;
            string queryId;
            if (!string.IsNullOrWhiteSpace(req.QueryId))
            {
                // ID flow: resolve the registered SQL server-side, never trust the
                // client-supplied string. The record must match this connection and
                // database, otherwise the token is rejected outright.
                var registered = await registry.FindAsync(req.QueryId, ct);
                if (registered is null)
                {
                    // The id may come from an older version that never registered it;
                    // running the SQL once with the sql.execute capability registers it.
                    return ApiResults.Fail(404, "Sorgu kaydı bulunamadı. Bu kayıt eski bir sürümde oluşturulmuş olabilir; " +
                        "SQL çalıştırma yetkisi olan bir kullanıcının bir kez çalıştırması gerekiyor.");
                }
                // Normalize makes a null and a blank database equal, so a query registered without
                // a database still matches a request that sends "".
                if (registered.ConnectionId != id || Normalize(registered.Database) != Normalize(req.Database))
                {
                    return ApiResults.Fail(403, "Sorgu kaydı bu bağlantıya ait değil.");
                }
                sql = registered.Sql;
                queryId = req.QueryId;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(req.Sql))
                {
                    return ApiResults.Fail(400, "SQL gerekli.");
                }

                // The literal-SQL path is privileged: running hand-written SQL needs the
                // sql.execute capability. The query id path needs no such gate.
                if (!await gate.HasAsync(CapabilityIds.SqlExecute, ct))
                {
                    return ApiResults.Fail(403, "SQL çalıştırma yetkiniz yok. Sorularınızı Sorgu ekranından doğal dille sorabilirsiniz.");
                }

                sql = req.Sql;
                // The id is registered before the safety check, so SQL that the guard rejects
                // still gets an id. Running it later by id is re-validated below.
                queryId = await registry.RegisterAsync(id, req.Database, sql, ct);
            }

            // Both the registered-id path and the literal path are validated here, so stored SQL
            // is checked again on every run.
            var safety = guard.Validate(sql, profile.Engine);
            if (!safety.IsAllowed)
            {
                return ApiResults.Fail(400, safety.Reason ?? "Güvenli olmayan SQL reddedildi.");
            }

            var (result, error) = await RunAsync(executors, profile, sql, req.Database, profile.RowLimit, profile.TimeoutSeconds, ct);
            if (error is null)
            {
                telemetry.Track("run_succeeded");
            }
            // The header is set on the failure path too, so a client can retry or report using the
            // id even when execution fails.
            http.Response.Headers["X-WelreZo-Query-Id"] = queryId;
            return error is null ? ApiResults.Ok(result!) : ApiResults.Fail(502, error);
        });

        app.MapPost("/api/connections/{id}/verify", async (string id, GenerateSqlRequest req,
            IConnectionProfileStore store, ISchemaService schema, ILlmProvider provider, ITableSelector selector,
            IColumnAnnotationStore annotations, ICloudQueryVerifier verifier, ITelemetry telemetry, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Question))
            {
                return ApiResults.Fail(400, "Soru gerekli.");
            }

            var profile = await store.FindAsync(id, ct);
            if (profile is null)
            {
                return ApiResults.Fail(404, "Bağlantı bulunamadı: " + id);
            }

            // Build the context (selected tables + annotations) for the
            // answer-verification call; nothing is executed here.
            SchemaCatalog fullCatalog;
            try
            {
                fullCatalog = await AiSchemaPipeline.BuildAsync(profile, req.Database, schema, annotations, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return ApiResults.Fail(502, "Şema okunamadı: " + ex.Message);
            }
            var question = req.Question.Trim();

            // This uses the same selector as /ask, so verification sees the same table subset that
            // SQL generation would.
            var selection = await selector.SelectAsync(question, fullCatalog, provider, LlmCredentials.None, ct);

            var consistent = await verifier.VerifyAsync(question, selection.Catalog,
                SqlDialects.For(profile.Engine), req.Language, profile.RowLimit, ct);

            telemetry.Track("result_verified");
            return ApiResults.Ok(new VerifyQueryResult(consistent));
        });

        app.MapPost("/api/connections/{id}/ask", async (string id, GenerateSqlRequest req,
            IConnectionProfileStore store, ISchemaService schema, ILlmProvider provider, ITableSelector selector, ISqlSafetyGuard guard,
            IEnumerable<IQueryExecutor> executors, IColumnAnnotationStore annotations, IQueryRegistry registry, CapabilityGate gate,
            ITelemetry telemetry, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Question))
            {
                return ApiResults.Fail(400, "Soru gerekli.");
            }

            var profile = await store.FindAsync(id, ct);
            if (profile is null)
            {
                return ApiResults.Fail(404, "Bağlantı bulunamadı: " + id);
            }

            telemetry.Track("ask_started");

            // Build the context: schema (scoped to the selected database), with confirmed
            // annotations embedded so the model sees the real vocabulary.
            SchemaCatalog fullCatalog;
            try
            {
                fullCatalog = await AiSchemaPipeline.BuildAsync(profile, req.Database, schema, annotations, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return ApiResults.Fail(502, "Şema okunamadı: " + ex.Message);
            }
            var question = req.Question.Trim();
            var rowLimit = profile.RowLimit;
            var timeoutSeconds = profile.TimeoutSeconds;

            // Pick the most relevant tables for the question. The selection is surfaced
            // to the client via the selectionInfo field.
            var selection = await selector.SelectAsync(question, fullCatalog, provider, LlmCredentials.None, ct);

            // Draft the SQL against the selected tables; the same request is reused by
            // the repair attempt below.
            var sqlRequest = new SqlGenerationRequest
            {
                Question = question,
                Schema = selection.Catalog,
                Dialect = SqlDialects.For(profile.Engine),
                RowLimit = rowLimit,
                Language = req.Language
            };

            SqlGenerationResult generation;
            try
            {
                generation = await provider.GenerateSqlAsync(sqlRequest, LlmCredentials.None, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return LlmErrorMapping.ToFailureResult(ex);
            }

            bool lintTriggered = false;
            QueryResult? result = null;
            string? error = null;
            switch (generation.Answerable)
            {
                case false:
                    telemetry.Track("ask_unanswerable");
                    break;

                // This arm is only reached when Answerable is true, since the false case is
                // matched first. A lint hit skips the guard and executor entirely and goes
                // straight to the repair path with a synthetic error.
                case true when SqlDivisionLint.HasUnprotectedDivision(generation.Sql):
                    lintTriggered = true;
                    error = "Query contains a division whose denominator is not wrapped in " +
                            "NULLIF(<denominator>, 0); a zero denominator will fail at runtime with " +
                            "a division by zero error.";
                    break;

                default:
                    (result, error) = await GuardAndRunAsync(guard, executors, profile, generation.Sql,
                        req.Database, rowLimit, timeoutSeconds, ct);
                    break;
            }

            // repaired is true whenever a second generation replaced the first, including when it
            // ended in an unanswerable result or a new error.
            var repaired = false;
            if (error is not null)
            {
                try
                {
                    // The DB error text is copied into the repair prompt, which goes to
                    // the cloud. Sanitize it first (see DbErrorText.SanitizeForCloud).
                    var sanitizedError = DbErrorText.SanitizeForCloud(error);
                    var hint = RepairHints.For(error);
                    if (hint is not null)
                    {
                        sanitizedError += "\nHint: " + hint;
                    }

                    var attempt = new SqlRepairContext(generation.Sql, sanitizedError);
                    var repairRequest = sqlRequest with { PriorAttempt = attempt };

                    var repairedGen = await provider.GenerateSqlAsync(repairRequest, LlmCredentials.None, ct);

                    if (!repairedGen.Answerable)
                    {
                        // If the repair gives up on a lint-only failure, the draft was never
                        // actually run. Running it now means the user gets the engine's real
                        // outcome instead of a made-up "unanswerable".
                        if (lintTriggered)
                        {
                            // The failure came from the lint, not the engine: run the
                            // original draft and report what the guard or engine says.
                            (result, error) = await GuardAndRunAsync(guard, executors, profile,
                                generation.Sql, req.Database, rowLimit, timeoutSeconds, ct);
                        }
                        else
                        {
                            // Repair declared the question unanswerable — keep
                            // "not answerable" alongside the repair's attempted SQL.
                            generation = repairedGen;
                            // result and error are both cleared, so the response reports an
                            // unanswerable question rather than the first attempt's failure.
                            result = null;
                            error = null;
                            repaired = true;
                            telemetry.Track("ask_unanswerable");
                        }
                    }
                    else
                    {
                        var (repairedResult, repairedError) = await GuardAndRunAsync(guard, executors, profile, repairedGen.Sql,
                            req.Database, rowLimit, timeoutSeconds, ct);

                        generation = repairedGen;
                        result = repairedResult;
                        error = repairedError;
                        repaired = true;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The repair call threw, for example with a quota or cost-cap error. For a
                    // lint failure the original draft is run instead, so that exception message is
                    // discarded.
                    if (lintTriggered)
                    {
                        // The failure came from the lint, so a failed repair call is not
                        // the error the user would act on — run the original draft and
                        // return whatever the engine actually says.
                        (result, error) = await GuardAndRunAsync(guard, executors, profile,
                            generation.Sql, req.Database, rowLimit, timeoutSeconds, ct);
                    }
                    else
                    {
                        // In this path the LLM exception message replaces the original engine
                        // error, and the response carries no result.
                        error = ex.Message;
                    }
                }
            }

            var selectionInfo = new TableSelectionInfo(
                Method: selection.Method.ToString(),
                SourceTableCount: selection.SourceTableCount,
                SelectedCount: selection.SelectedTables.Count,
                SelectedTables: selection.SelectedTables);

            var reviewState = await annotations.GetAsync(id, req.Database, ct);
            // Flags are detected on the final SQL, meaning the repaired version whenever a repair
            // replaced the draft.
            var usedFlags = AnnotationFlagUsage.FindUsed(generation.Sql, selection.Catalog, reviewState.Entries);

            // The telemetry outcome reflects the final error after any repair, so a successful
            // repair counts as ask_succeeded.
            telemetry.Track(error is null ? "ask_succeeded" : "ask_failed");

            // Register the final SQL (after any repair) so the run endpoint can execute it
            // by id; the run endpoint ties the id to this connection and database.
            string? queryId = null;
            // An unanswerable result or blank SQL gets no id, so queryId stays null in the
            // response. A repair that produced runnable SQL registers the repaired text, not the
            // first draft.
            if (generation.Answerable && !string.IsNullOrWhiteSpace(generation.Sql))
            {
                queryId = await registry.RegisterAsync(id, req.Database, generation.Sql, ct);
            }

            // The redaction happens after registration and after flag detection, so both still see
            // the real SQL even when the client receives an empty string.
            if (!await gate.HasAsync(CapabilityIds.SqlView, ct))
            {
                // Users without the sql.view capability never see the SQL — it is
                // redacted from this response (it is still registered above, so it can
                // be run via the query id).
                generation = generation with { Sql = string.Empty };
            }

            return ApiResults.Ok(new AskResult(generation, result, error, repaired, selectionInfo, usedFlags, queryId));
        });

        return app;
    }

    /// <summary>Missing and empty database are the same thing; normalise before comparing.</summary>
    private static string? Normalize(string? database) => string.IsNullOrWhiteSpace(database) ? null : database;

    /// <summary>Re-validates guarded SQL on EVERY execution path (initial ask and repair).</summary>
    private static async Task<(QueryResult? Result, string? Error)> GuardAndRunAsync(ISqlSafetyGuard guard,
        IEnumerable<IQueryExecutor> executors, ConnectionProfile profile, string sql, string? database,
        int rowLimit, int timeoutSeconds, CancellationToken cancellationToken)
    {
        var safety = guard.Validate(sql, profile.Engine);
        if (!safety.IsAllowed)
        {
            return (null, safety.Reason ?? "Güvenli olmayan SQL reddedildi.");
        }

        return await RunAsync(executors, profile, sql, database, rowLimit, timeoutSeconds, cancellationToken);
    }

    private static async Task<(QueryResult? Result, string? Error)> RunAsync(IEnumerable<IQueryExecutor> executors,
        ConnectionProfile profile, string sql, string? database, int rowLimit, int timeoutSeconds, CancellationToken ct)
    {
        // Only the first executor registered for the engine is used; any later executors for the
        // same engine are ignored.
        var executor = executors.FirstOrDefault(e => e.Engine == profile.Engine);
        if (executor is null)
        {
            return (null, $"Bu motor için çalıştırıcı yok: {profile.Engine}");
        }

        try
        {
            var result = await executor.ExecuteAsync(profile, sql, rowLimit, timeoutSeconds, database, ct);
            return (result, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (System.Data.Common.DbException ex)
        {
            // Engine-reported errors are described by DbErrorText; anything else gets a
            // generic message below.
            return (null, DbErrorText.Describe(ex));
        }
        catch (Exception ex)
        {
            // Only the exception type name is exposed here, never its message.
            return (null, $"Sorgu çalıştırılamadı: beklenmeyen bir hata oluştu ({ex.GetType().Name}).");
        }
    }
}
