/*
 * Exercises the Cloud client classes against a relay app started in-process. CloudSessionClient
 * handles register, login, logout, token renewal and OAuth, and FileCloudTokenStore holds the
 * saved session. CloudReachability pings the relay, and CloudLlmProvider handles generation, table
 * routing, question verification and schema risk scans. Client builds these objects so the session
 * and the model provider share one HttpClient, and the provider gets its token through the
 * session. Each test gets its own temporary directory for session files, deleted in Dispose, and a
 * unique email per registration so accounts never collide on the shared relay. A second relay with
 * a one-call trial quota backs the quota test.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;
using WelreZo.Infrastructure.Cloud;
using WelreZo.Infrastructure.Security;
using Xunit;

#pragma warning disable CA1416 // DpapiSecretProtector runs here through the ProtectedData stand-in.

namespace WelreZo.Tests.Cloud;

/// <summary>The Cloud classes against the stand-in relay: session, token store, reachability and the model.</summary>
public sealed class CloudRelayTests(RelayFixture relay, TinyQuotaRelay tinyRelay)
    : IClassFixture<RelayFixture>, IClassFixture<TinyQuotaRelay>, IDisposable
{
    private const string Password = "Gizli-Parola-1";

    /// <summary>
    /// Two tables, with a foreign key from siparisler to musteriler. The scan test expects eposta,
    /// telefon and dogum_tarihi to be flagged in that order, and the routing test expects
    /// siparisler alone.
    /// </summary>
    private static readonly SchemaCatalog Catalog = new([
        new TableSchema("satis", "musteriler", "Müşteri kartları",
            [Col("id", true), Col("ad"), Col("eposta"), Col("telefon"), Col("dogum_tarihi", type: "date")], []),
        new TableSchema("satis", "siparisler", null, [Col("id", true), Col("musteri_id"), Col("tutar", type: "numeric")],
            [new ForeignKey("musteri_id", "satis", "musteriler", "id")]),
    ]);

    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own folder and
    /// session files from different tests never mix.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welrezo-cloud-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Register_then_session_gives_the_signed_in_trial_owner()
    {
        var (_, session, _) = Client();
        var email = NewEmail();
        await session.RegisterAsync(email, Password, default);

        var info = await session.GetSessionAsync(default);

        Assert.True(info.SignedIn);
        // A fresh registration is a trial owner with no quota used; the count of four capabilities
        // is what this relay reports.
        Assert.Equal((email, "trial", "owner", 0, false), (info.Email, info.Plan, info.Role, info.QuotaUsed, info.QuotaExhausted));
        Assert.Equal(4, info.Capabilities!.Count);
        Assert.True(info.TrialEndsAtUtc > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Login_with_a_wrong_password_is_refused_and_stores_nothing()
    {
        var email = NewEmail();
        // The account is registered through a separate store file, so the store checked below
        // starts empty and only a successful login could fill it.
        await Client("first.json").Session.RegisterAsync(email, Password, default);
        var (store, session, _) = Client();

        var refused = await Assert.ThrowsAsync<CloudSessionException>(() => session.LoginAsync(email, "yanlış", default));

        Assert.Equal("E-posta veya şifre hatalı.", refused.Message);
        Assert.Null(await store.LoadAsync(default));
        // The same client still signs in with the right password, so the refusal was about the
        // password and left the client usable.
        Assert.True((await session.LoginAsync(email, Password, default)).SignedIn);
    }

    [Fact]
    public async Task Logout_clears_the_store_and_the_relay_then_refuses_the_old_token()
    {
        var (store, session, llm) = Client();
        await session.RegisterAsync(NewEmail(), Password, default);
        var old = await store.LoadAsync(default);

        await session.LogoutAsync(default);

        Assert.Null(await store.LoadAsync(default));
        Assert.False((await session.GetSessionAsync(default)).SignedIn);
        // Writing the pre-logout token back to disk shows the relay itself revoked it: the model
        // call is refused with RequiresLogin rather than merely finding no token.
        await store.SaveAsync(old, default);
        var refused = await Assert.ThrowsAsync<CloudSessionException>(
            () => llm.VerifyAsync("müşteri", Catalog, SqlDialects.PostgreSql, "tr", 10));
        Assert.True(refused.RequiresLogin);
    }

    [Fact]
    public async Task An_expired_token_is_renewed_once_with_the_refresh_token()
    {
        var (store, session, _) = Client();
        await session.RegisterAsync(NewEmail(), Password, default);
        // Backdating ExpiresAtUtc makes GetAccessTokenAsync treat the token as expired and renew
        // it with the refresh token before returning.
        var expired = await store.LoadAsync(default) with { ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) };
        await store.SaveAsync(expired, default);

        var token = await session.GetAccessTokenAsync(default);

        var renewed = await store.LoadAsync(default);
        Assert.NotEqual(expired.AccessToken, token);
        // Renewal keeps the user id but replaces the access token and the expiry in the store.
        Assert.Equal((token, expired.UserId), (renewed.AccessToken, renewed.UserId));
        Assert.True(renewed.ExpiresAtUtc > DateTimeOffset.UtcNow);
        // The refresh token was spent, so the old state can't be renewed again.
        await store.SaveAsync(expired, default);
        var refused = await Assert.ThrowsAsync<CloudSessionException>(() => session.GetAccessTokenAsync(default));
        Assert.True(refused.RequiresLogin);
    }

    [Fact]
    public async Task OAuth_start_redirects_with_a_one_time_code_that_completes_the_sign_in()
    {
        var (_, session, _) = Client();
        // Nothing ever connects to port 1; the callback only has to come back as the redirect
        // target with code and state appended.
        const string callback = "http://127.0.0.1:1/api/auth/oauth/github/callback";
        var start = await session.StartOAuthAsync("github", callback, default);

        // Redirects are not followed, so the relay's Location header with the code and state can
        // be read directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var redirect = await browser.GetAsync(start.AuthorizeUrl);
        var location = redirect.Headers.Location!;
        var query = HttpUtility.ParseQueryString(location.Query);

        Assert.StartsWith(callback, location.ToString());
        Assert.Equal(start.State, query["state"]);
        Assert.True((await session.CompleteOAuthAsync("github", query["code"]!, start.State, callback, default)).SignedIn);
        // The code is single-use, so completing a second time with it throws.
        await Assert.ThrowsAsync<CloudSessionException>(
            () => session.CompleteOAuthAsync("github", query["code"]!, start.State, callback, default));
    }

    [Fact]
    public async Task Ping_answers_true_for_the_relay_and_false_where_nothing_listens()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener leaves nothing
        // on that port, so the second ping fails to connect and returns false.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.True(await new CloudReachability(new HttpClient { BaseAddress = relay.BaseUrl }).PingAsync(default));
        Assert.False(await new CloudReachability(
            new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{freePort}/") }).PingAsync(default));
    }

    [Fact]
    public async Task Generate_route_verify_and_scan_go_through_the_relay()
    {
        var (_, session, llm) = Client();
        await session.RegisterAsync(NewEmail(), Password, default);
        var request = new SqlGenerationRequest
        {
            Question = "Müşterilerin e-posta ve telefon bilgileri",
            Schema = Catalog,
            Dialect = SqlDialects.SqlServer,
            RowLimit = 25,
        };

        var generated = await llm.GenerateSqlAsync(request, LlmCredentials.None);
        // The repair request carries the generated SQL and an engine message; this relay answers
        // the repair with a SELECT * over the same table.
        var repaired = await llm.GenerateSqlAsync(
            request with { PriorAttempt = new SqlRepairContext(generated.Sql, "Invalid column name") }, LlmCredentials.None);
        var routed = await llm.SelectTablesAsync("sipariş tutarları",
            Catalog.Tables.Select(t => new TableRouteCandidate(t.QualifiedName, "", HybridTableSelector.BuildColumnSummary(t))).ToList(),
            1, LlmCredentials.None);
        var scan = await llm.ScanSchemaRisksAsync(Catalog, LlmCredentials.None, "tr");

        Assert.True(generated.Answerable);
        Assert.Equal("SELECT TOP (25) [eposta], [telefon] FROM [satis].[musteriler]", generated.Sql);
        Assert.NotNull(generated.Usage);
        Assert.Equal("SELECT TOP (25) * FROM [satis].[musteriler]", repaired.Sql);
        // The with expression keeps the dialect and RowLimit and changes only the question, which
        // this relay treats as unanswerable.
        Assert.False((await llm.GenerateSqlAsync(request with { Question = "Yarın hava nasıl?" }, LlmCredentials.None)).Answerable);
        Assert.Equal(["satis.siparisler"], routed.Tables);
        Assert.True(await llm.VerifyAsync("Müşteri sayısı", Catalog, SqlDialects.PostgreSql, "tr", 10));
        Assert.False(await llm.VerifyAsync("Yarın hava nasıl?", Catalog, SqlDialects.PostgreSql, "tr", 10));
        Assert.Equal(["eposta", "telefon", "dogum_tarihi"], scan.Flags.Select(f => f.Column));
        Assert.Equal("date", scan.Flags[2].DataType);
        Assert.NotNull(scan.Usage);
    }

    [Fact]
    public async Task A_call_past_the_quota_reaches_the_caller_as_QuotaExceededException()
    {
        // The tiny relay allows one model call per trial, so this verify uses it up and the scan
        // after it is past the quota.
        var (_, session, llm) = Client(baseUrl: tinyRelay.BaseUrl);
        await session.RegisterAsync(NewEmail(), Password, default);
        Assert.True(await llm.VerifyAsync("müşteri", Catalog, SqlDialects.PostgreSql, "tr", 10));

        var quota = await Assert.ThrowsAsync<QuotaExceededException>(
            () => llm.ScanSchemaRisksAsync(Catalog, LlmCredentials.None));

        // The exception carries the relay's wire code, the plan, its limit and the usage at
        // refusal, and the session then reports the quota as exhausted.
        Assert.Equal((QuotaExceededException.QuotaWireCode, "trial", 1, 1), (quota.Code, quota.Plan, quota.Limit, quota.Used));
        Assert.True((await session.GetSessionAsync(default)).QuotaExhausted);
    }

    [Fact]
    public async Task The_token_store_file_holds_no_plain_token()
    {
        var (store, session, _) = Client();
        var email = NewEmail();
        await session.RegisterAsync(email, Password, default);

        var state = await store.LoadAsync(default);
        // The raw file text is read so the test can check that it holds neither token nor the
        // email in plain form, while LoadAsync still returns them through the protector.
        var onDisk = await File.ReadAllTextAsync(Path.Combine(_dir, "session.json"));

        Assert.Equal(email, state.Email);
        Assert.DoesNotContain(state.AccessToken, onDisk);
        Assert.DoesNotContain(state.RefreshToken!, onDisk);
        Assert.DoesNotContain(email, onDisk);
    }

    private (FileCloudTokenStore Store, CloudSessionClient Session, CloudLlmProvider Llm) Client(
        string file = "session.json", Uri? baseUrl = null)
    {
        // The session and the model provider share this HttpClient; baseUrl lets a test point both
        // at the tiny-quota relay.
        var http = new HttpClient { BaseAddress = baseUrl ?? relay.BaseUrl };
        var store = new FileCloudTokenStore(new DpapiSecretProtector(), Path.Combine(_dir, file));
        var session = new CloudSessionClient(http, store);
        return (store, session, new CloudLlmProvider(http, session));
    }

    /// <summary>
    /// The N format drops the GUID's hyphens, giving a distinct address on every call.
    /// </summary>
    private static string NewEmail() => $"kisi-{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// A key column gets its key flag set and the flag before it cleared; each column has a null
    /// comment and is varchar unless a type is given.
    /// </summary>
    private static ColumnSchema Col(string name, bool key = false, string type = "varchar") =>
        new(name, type, !key, key, null);
}
