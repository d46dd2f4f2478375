/*
 * Drives the ask endpoint end to end through an in-process test server, with the registered model
 * provider replaced by a scripted one so each test fixes what the first generation and the repair
 * attempt return. Ask saves a PostgreSQL connection, posts one question to it and returns both the
 * response's data node and the scripted model. The model's recorded requests let a test inspect
 * what the repair call was given. Scripted answers are used in order: the first answers the
 * initial generation and the second answers the repair.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using WelreZo.Core.Llm;
using Xunit;

namespace WelreZo.Tests.Api;

/// <summary>The repair path of ask, with a scripted model in place of the relay's.</summary>
[Collection("api")]
public sealed class AskRepairTests(ApiFixture api)
{
    /// <summary>
    /// Names a column that magaza_musteri lacks, so the query fails in the engine rather than at
    /// generation, and that failure sends ask down the repair path.
    /// </summary>
    private const string BadSql = "SELECT olmayan FROM magaza_musteri";

    [Fact]
    public async Task An_engine_error_is_repaired_with_the_coded_error_and_hint()
    {
        // The repair answer selects an existing column, and the rowCount of 2 asserted below
        // depends on the test database's magaza_musteri holding two rows.
        var (data, model) = await Ask(new SqlGenerationResult(BadSql, true), new SqlGenerationResult("SELECT ad FROM magaza_musteri", true));
        Assert.True((bool)data["repaired"]!);
        Assert.Null((string?)data["error"]);
        Assert.Equal(2, (int)data["result"]!["rowCount"]!);
        // The second recorded request is the repair call: its PriorAttempt carries the failed SQL,
        // and the error text has been enriched with the coded engine error and the hint
        // RepairHints chose for it.
        var prior = model.Requests[1].PriorAttempt!;
        Assert.Equal(BadSql, prior.FailedSql);
        Assert.Contains("[error code: 42703]", prior.Error);
        Assert.Contains("Hint: Use ONLY identifiers", prior.Error);
    }

    [Fact]
    public async Task A_lint_only_failure_runs_the_draft_when_the_repair_gives_up()
    {
        // Dividing by id runs in the engine but is caught by lint, so when the repair answers
        // unanswerable the draft still runs, repaired stays false and generation keeps the draft's
        // answerable flag.
        var (data, _) = await Ask(new SqlGenerationResult("SELECT bakiye / id FROM magaza_musteri", true), new SqlGenerationResult("", false));
        Assert.False((bool)data["repaired"]!);
        Assert.True((bool)data["generation"]!["answerable"]!);
        Assert.Equal(2, (int)data["result"]!["rowCount"]!);
    }

    [Fact]
    public async Task An_unanswerable_repair_clears_the_failure_and_registers_nothing()
    {
        // Unlike the lint case, after a real engine failure an unanswerable repair counts as
        // repaired, and the response carries no error, no result and no queryId.
        var (data, _) = await Ask(new SqlGenerationResult(BadSql, true), new SqlGenerationResult("", false));
        Assert.True((bool)data["repaired"]!);
        Assert.False((bool)data["generation"]!["answerable"]!);
        Assert.Null(data["error"]);
        Assert.Null(data["result"]);
        Assert.Null(data["queryId"]);
    }

    private async Task<(JsonNode Data, ScriptedModel Model)> Ask(params SqlGenerationResult[] answers)
    {
        var model = new ScriptedModel(answers);
        // WithWebHostBuilder gives a fresh host whose services register this model as the
        // ILlmProvider, leaving the shared fixture's host untouched; disposing the factory at the
        // end of Ask shuts that host down.
        using var factory = api.Factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<ILlmProvider>(model)));
        using var client = factory.CreateClient();
        using var saved = await client.PostAsJsonAsync("/api/connections",
            new { name = "Onarım", engine = "PostgreSql", connectionString = TestDatabases.Postgres });
        var id = (string)(await ApiTests.Data(saved, HttpStatusCode.OK))["id"]!;
        using var response = await client.PostAsJsonAsync($"/api/connections/{id}/ask", new { question = "müşteriler" });
        return (await ApiTests.Data(response, HttpStatusCode.OK), model);
    }

    private sealed class ScriptedModel(params SqlGenerationResult[] answers) : ILlmProvider
    {
        /// <summary>
        /// Dequeue throws once the script runs out, so a flow that asks for more generations than
        /// were scripted fails instead of receiving a default answer.
        /// </summary>
        private readonly Queue<SqlGenerationResult> _answers = new(answers);

        public List<SqlGenerationRequest> Requests { get; } = [];

        public LlmProviderKind Kind => LlmProviderKind.Cloud;

        public Task<SqlGenerationResult> GenerateSqlAsync(SqlGenerationRequest request, LlmCredentials credentials, CancellationToken ct = default)
        {
            Requests.Add(request);
            return Task.FromResult(_answers.Dequeue());
        }

        public Task<LlmConnectivity> TestAsync(LlmCredentials credentials, CancellationToken ct = default) =>
            Task.FromResult(new LlmConnectivity(true, "ok"));

        public Task<TableRouteResult> SelectTablesAsync(string question, IReadOnlyList<TableRouteCandidate> candidates,
            int maxTables, LlmCredentials credentials, CancellationToken ct = default) => Task.FromResult(new TableRouteResult([]));
    }
}
