/*
 * Drives the program through its HTTP endpoints with the fixture's one shared client, whose
 * cookies carry the sign-in session from request to request, and so from test to test. Each call
 * goes through Get or Post, which send the request and pass the response to Data; Data checks the
 * status and returns the body's data member. The OAuth, member and telemetry tests put the session
 * or the telemetry switch back at their end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using WelreZo.Core.Telemetry;
using Xunit;

namespace WelreZo.Tests.Api;

/// <summary>One short test a job, through the program's endpoints.</summary>
[Collection("api")]
public sealed class ApiTests(ApiFixture api)
{
    private HttpClient Client => api.Client;

    [Fact]
    public async Task Health_reports_ok()
    {
        var data = await GetData("/api/health");
        Assert.Equal("ok", (string?)data["status"]);
    }

    [Fact]
    public async Task Register_login_session_and_logout()
    {
        // A new address is used each time, since several tests register owners on the same running
        // program.
        var email = $"sahip-{Guid.NewGuid():n}@example.com";
        var registered = await PostData("/api/auth/register", new { email, password = "Parola-123" });
        Assert.True((bool)registered["signedIn"]!);
        Assert.Equal("owner", (string?)registered["role"]);

        // A wrong password must come back as 401, and Post still parses the JSON body, so the
        // error response must be JSON too.
        await Post("/api/auth/login", new { email, password = "yanlis" }, HttpStatusCode.Unauthorized);
        await PostData("/api/auth/login", new { email, password = "Parola-123" });
        var session = await GetData("/api/session");
        Assert.Equal(email, (string?)session["email"]);
        Assert.Equal("trial", (string?)session["plan"]);

        await PostData("/api/auth/logout", new { });
        Assert.False((bool)(await GetData("/api/session"))["signedIn"]!);
    }

    [Fact]
    public async Task OAuth_start_then_callback_signs_in()
    {
        var start = await PostData("/api/auth/oauth/github/start", new { });
        // This separate client does not follow redirects, so the authorize response's Location
        // header can be read instead of followed; authorizeUrl is used here as an absolute URL,
        // outside the test host.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var authorize = await browser.GetAsync((string)start["authorizeUrl"]!);
        var callback = authorize.Headers.Location!;
        Assert.Equal("/api/auth/oauth/github/callback", callback.AbsolutePath);

        // Only the path and query are sent, through the shared client, so the callback reaches the
        // test host with that client's cookies.
        var page = await Client.GetStringAsync(callback.PathAndQuery);
        Assert.Contains("Giriş başarılı", page);
        Assert.True((bool)(await GetData("/api/session"))["signedIn"]!);
        // The state was used once: the same callback again fails.
        Assert.Contains("tamamlanamadı", await Client.GetStringAsync(callback.PathAndQuery));
        // Signs out so the OAuth sign-in does not carry over into the next test.
        await PostData("/api/auth/logout", new { });
    }

    [Fact]
    public async Task Cloud_status_reaches_the_relay()
    {
        Assert.True((bool)(await GetData("/api/cloud-status"))["reachable"]!);
    }

    [Fact]
    public async Task Connection_save_get_list_test_and_delete()
    {
        // A connection string with a wrong password must be refused with 400.
        await Post("/api/connections", new { name = "Kötü", engine = "PostgreSql",
            connectionString = "Host=127.0.0.1;Username=welrezo;Password=yanlis;Database=welrezo_test" }, HttpStatusCode.BadRequest);

        var id = await SaveConnection();
        // An edit without a password keeps the stored one.
        var edited = await PostData("/api/connections", new { id, name = "Mağaza 2", engine = "PostgreSql",
            connectionString = TestDatabases.Postgres.Replace("Password=welrezo;", "") });
        Assert.True((bool)edited["connectionString"]!["hasPassword"]!);

        var one = await GetData($"/api/connections/{id}");
        Assert.Equal("Mağaza 2", (string?)one["name"]);
        Assert.Equal("welrezo_test", (string?)one["connectionString"]!["database"]);
        Assert.Contains((await GetData("/api/connections")).AsArray(), c => (string?)c!["id"] == id);

        // With an id and an empty connection string, the check expects the stored connection to
        // test successfully and to come back with a warning.
        var test = await PostData("/api/connections/test", new { id, engine = "PostgreSql", connectionString = "" });
        Assert.True((bool)test["ok"]!);
        Assert.NotNull((string?)test["warning"]);

        await Client.DeleteAsync($"/api/connections/{id}");
        await Get($"/api/connections/{id}", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Export_then_import_inspect_and_commit()
    {
        var id = await SaveConnection();
        var export = await PostData("/api/connections/export", new { connectionIds = new[] { id }, password = "dosya-parolasi" });
        var file = (string)export["fileBase64"]!;
        // Deleting the connection lets the import recreate it; the final GetData with the same id
        // succeeds only if the import keeps the exported id.
        await Client.DeleteAsync($"/api/connections/{id}");

        await Post("/api/connections/import/inspect", new { fileBase64 = file, password = "baska" }, HttpStatusCode.BadRequest);
        var inspect = await PostData("/api/connections/import/inspect", new { fileBase64 = file, password = "dosya-parolasi" });
        var item = inspect["items"]![0]!;
        Assert.Equal(("127.0.0.1", "welrezo_test", true), ((string?)item["host"], (string?)item["database"], (bool)item["allowed"]!));

        var commit = await PostData("/api/connections/import/commit", new { fileBase64 = file, password = "dosya-parolasi" });
        Assert.Equal(1, (int)commit["saved"]!);
        await GetData($"/api/connections/{id}");
    }

    [Fact]
    public async Task Generate_returns_sql_for_the_matching_table()
    {
        // This leaves the shared client signed in as the new owner after the test.
        await SignInAsNewOwner();
        var id = await SaveConnection();
        var data = await PostData($"/api/connections/{id}/generate", new { question = "mağaza müşterilerinin şehirleri" });
        Assert.True((bool)data["answerable"]!);
        Assert.Contains("magaza_musteri", (string?)data["sql"]);
    }

    [Fact]
    public async Task Ask_runs_the_generated_sql_and_registers_it()
    {
        await SignInAsNewOwner();
        var id = await SaveConnection();
        var data = await PostData($"/api/connections/{id}/ask", new { question = "mağaza müşterileri ad ve şehir" });
        Assert.Null((string?)data["error"]);
        Assert.Equal(2, (int)data["result"]!["rowCount"]!);
        Assert.NotNull((string?)data["queryId"]);
        Assert.Equal("FullSchema", (string?)data["selection"]!["method"]);
    }

    [Fact]
    public async Task Verify_pins_a_question_that_meets_the_schema()
    {
        await SignInAsNewOwner();
        var id = await SaveConnection();
        Assert.True((bool)(await PostData($"/api/connections/{id}/verify", new { question = "müşteri siparişleri" }))["pinned"]!);
    }

    [Fact]
    public async Task Run_by_sql_then_by_query_id_only_on_its_own_connection()
    {
        var id = await SaveConnection();
        // PostAsJsonAsync is called directly so the response headers stay readable; Single fails
        // unless the X-WelreZo-Query-Id header holds exactly one value.
        using var response = await Client.PostAsJsonAsync($"/api/connections/{id}/run", new { sql = "SELECT ad FROM magaza_musteri ORDER BY id" });
        var queryId = response.Headers.GetValues("X-WelreZo-Query-Id").Single();
        Assert.Equal("Ayşe", (string?)(await Data(response, HttpStatusCode.OK))["rows"]![0]![0]);

        // Running by query id alone returns both rows seeded by ApiFixture.
        var byId = await PostData($"/api/connections/{id}/run", new { queryId });
        Assert.Equal(2, (int)byId["rowCount"]!);

        var other = await SaveConnection();
        // The same query id on a second connection, even one saved with the same connection
        // string, must be refused with 403.
        await Post($"/api/connections/{other}/run", new { queryId }, HttpStatusCode.Forbidden);
        // A data-changing statement must be refused with 400.
        await Post($"/api/connections/{id}/run", new { sql = "DELETE FROM magaza_musteri" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Risk_scan_then_review_decisions_confirm_a_column()
    {
        await SignInAsNewOwner();
        var id = await SaveConnection();
        var scan = await PostData($"/api/connections/{id}/risks/scan", new { });
        // Single throws unless exactly one entry names this column, so a duplicate entry also
        // fails the test.
        var email = scan["entries"]!.AsArray().Single(e => (string?)e!["qualifiedColumn"] == "public.magaza_musteri.email")!;
        Assert.Equal("Flagged", (string?)email["status"]);

        var decision = new { schema = "public", table = "magaza_musteri", column = "email", meaning = "müşteri e-postası", status = "Confirmed" };
        var saved = await PostData($"/api/connections/{id}/annotations", new { decisions = new[] { decision } });
        Assert.Contains(saved["entries"]!.AsArray(), e => (string?)e!["column"] == "email" && (string?)e["status"] == "Confirmed");
        await Post($"/api/connections/{id}/annotations", new { decisions = Array.Empty<object>() }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Column_peek_lists_distinct_values()
    {
        var id = await SaveConnection();
        var data = await PostData($"/api/connections/{id}/columns/peek", new { schema = "public", table = "magaza_musteri", column = "sehir" });
        // The expected order is fixed: Ankara first, then İzmir, the two cities ApiFixture seeds.
        Assert.Equal(["Ankara", "İzmir"], data["values"]!.AsArray().Select(v => (string?)v));
        // A column that does not exist must be refused with 400.
        await Post($"/api/connections/{id}/columns/peek", new { schema = "public", table = "magaza_musteri", column = "yok" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task A_member_is_refused_management_and_sees_no_sql()
    {
        // Saved signed out, the connection moves into the member's account folder at sign-in.
        await PostData("/api/auth/logout", new { });
        var id = await SaveConnection();
        // Registers the fixed member address from ApiFixture, which also signs the shared client
        // in under that address.
        await PostData("/api/auth/register", new { email = ApiFixture.MemberEmail, password = "Parola-123" });
        try
        {
            await Post("/api/connections", new { name = "x", engine = "PostgreSql", connectionString = TestDatabases.Postgres }, HttpStatusCode.Forbidden);
            await Post($"/api/connections/{id}/columns/peek", new { schema = "public", table = "magaza_musteri", column = "sehir" }, HttpStatusCode.Forbidden);
            await Post($"/api/connections/{id}/run", new { sql = "SELECT 1" }, HttpStatusCode.Forbidden);

            // The member can still ask: the answer carries an empty SQL text, yet its query id
            // runs and returns the two seeded rows.
            var ask = await PostData($"/api/connections/{id}/ask", new { question = "mağaza müşterileri" });
            Assert.Equal("", (string?)ask["generation"]!["sql"]);
            var byId = await PostData($"/api/connections/{id}/run", new { queryId = (string)ask["queryId"]! });
            Assert.Equal(2, (int)byId["rowCount"]!);
        }
        finally
        {
            // This sits in finally, so the member is signed out even after a failed assertion,
            // before other tests use the shared client.
            await PostData("/api/auth/logout", new { });
        }
    }

    [Fact]
    public async Task Telemetry_reaches_the_relay_only_once_turned_on()
    {
        // Both are resolved from the program's own service provider; the named "cloud" client is
        // used with relative paths, so its base address must be the relay.
        var telemetry = api.Factory.Services.GetRequiredService<ITelemetry>();
        using var relay = api.Factory.Services.GetRequiredService<IHttpClientFactory>().CreateClient("cloud");
        // Polls the stand-in relay's intake count until it reaches `expected` or the time is up.
        async Task<int> Received(int expected, TimeSpan within)
        {
            // Example: with expected 4 and one second, it returns as soon as the count reaches 4,
            // or returns the last count it read (say 3) once the second has passed.
            var deadline = DateTime.UtcNow + within;
            while (true)
            {
                var count = (int)JsonNode.Parse(await relay.GetStringAsync("v1/telemetry/events"))!["received"]!;
                if (count >= expected || DateTime.UtcNow >= deadline)
                    return count;
                await Task.Delay(50);
            }
        }

        // Off, the default: saving a connection sends nothing within a second.
        var before = await Received(0, TimeSpan.Zero);
        await SaveConnection();
        // Waiting for one more event and still getting the old count shows the save sent nothing,
        // but only within that one second.
        Assert.Equal(before, await Received(before + 1, TimeSpan.FromSeconds(1)));
        try
        {
            telemetry.SetEnabled(true);
            await SaveConnection();
            // Once telemetry is on, one save must add exactly one event within ten seconds;
            // Received returns as soon as the count reaches before + 1.
            Assert.Equal(before + 1, await Received(before + 1, TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Telemetry is switched off again even if the assertion fails, so later tests run with
            // it off.
            telemetry.SetEnabled(false);
        }
    }

    /// <summary>
    /// The body is parsed as JSON before the status is checked so a failing assertion can show the
    /// body; a body that is not JSON throws here, and the returned data member may still be null at
    /// runtime.
    /// </summary>
    internal static async Task<JsonNode> Data(HttpResponseMessage response, HttpStatusCode expected)
    {
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.True(response.StatusCode == expected, $"{response.StatusCode}: {body.ToJsonString()}");
        return body["data"]!;
    }

    /// <summary>The model answers only a signed-in session.</summary>
    private Task<JsonNode> SignInAsNewOwner() =>
        PostData("/api/auth/register", new { email = $"sahip-{Guid.NewGuid():n}@example.com", password = "Parola-123" });

    /// <summary>
    /// Saves a new connection named Mağaza to the test database and returns its id; each call
    /// expects a separate connection.
    /// </summary>
    private async Task<string> SaveConnection() => (string)(await PostData("/api/connections",
        new { name = "Mağaza", engine = "PostgreSql", connectionString = TestDatabases.Postgres }))["id"]!;

    private async Task<JsonNode> GetData(string url) => await Get(url, HttpStatusCode.OK);

    private async Task<JsonNode> Get(string url, HttpStatusCode expected)
    {
        using var response = await Client.GetAsync(url);
        return await Data(response, expected);
    }

    private async Task<JsonNode> PostData(string url, object body) => await Post(url, body, HttpStatusCode.OK);

    private async Task<JsonNode> Post(string url, object body, HttpStatusCode expected)
    {
        using var response = await Client.PostAsJsonAsync(url, body);
        return await Data(response, expected);
    }
}
