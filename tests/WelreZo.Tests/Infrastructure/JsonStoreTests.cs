/*
 * Tests three JSON-file stores against fresh temporary files. The profile store must keep
 * connection strings unreadable on disk yet restore them. The query registry must reuse ids for
 * identical entries and evict the least recently used entry once full. The annotation store must
 * merge a new scan with earlier decisions. Each test gets its own temporary subdirectory, so no
 * files are shared.
 */
using WelreZo.Core.Annotations;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Infrastructure.Annotations;
using WelreZo.Infrastructure.Connections;
using WelreZo.Infrastructure.Querying;
using WelreZo.Infrastructure.Security;
using Xunit;

// DpapiSecretProtector is marked for Windows; elsewhere the ProtectedData stand-in serves it.
#pragma warning disable CA1416

namespace WelreZo.Tests.Infrastructure;

public class JsonStoreTests
{
    /// <summary>
    /// Directory.CreateTempSubdirectory makes a new, uniquely named directory on every call, so
    /// repeated calls never collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("welrezo-").FullName, name);

    [Fact]
    public async Task Profile_store_keeps_the_connection_string_protected_on_disk()
    {
        var path = TempFile("connections.json");
        var profile = new ConnectionProfile
        {
            Id = "c1", Name = "Satış", Engine = DatabaseEngine.PostgreSql, ConnectionString = TestDatabases.Postgres, RowLimit = 0,
        };

        // A second store instance reads the file back, so the check does not rest on the saving
        // instance's in-memory state.
        await new JsonConnectionProfileStore(new DpapiSecretProtector(), path).SaveAsync(profile);

        var text = await File.ReadAllTextAsync(path);
        // The raw text must hold neither the Password key nor the database name, which shows the
        // whole connection string is stored in protected form.
        Assert.DoesNotContain("Password", text);
        Assert.DoesNotContain("welrezo_test", text);
        var read = await new JsonConnectionProfileStore(new DpapiSecretProtector(), path).GetAllAsync();
        // A saved row limit of 0 comes back as QueryLimits.DefaultMaxRows, so zero counts as
        // unset; every other field must match exactly.
        Assert.Equal(profile with { RowLimit = QueryLimits.DefaultMaxRows }, Assert.Single(read));
    }

    [Fact]
    public async Task Query_registry_dedupes_and_evicts_the_least_recently_used()
    {
        // With maxEntries 2 the registry keeps two queries. Registering the same connection,
        // database and SQL again returns the same id, while a different database gives a new one.
        // Reading a before the third registration leaves b as the least recently used, so b is
        // evicted and a stays.
        var registry = new JsonQueryRegistry(new DpapiSecretProtector(), TempFile("queries.json"), maxEntries: 2);
        var ct = CancellationToken.None;

        var a = await registry.RegisterAsync("c1", "db", "SELECT 1", ct);
        Assert.Equal(a, await registry.RegisterAsync("c1", "db", "SELECT 1", ct));
        var b = await registry.RegisterAsync("c1", "other", "SELECT 1", ct);
        Assert.NotEqual(a, b);

        await registry.FindAsync(a, ct);
        await registry.RegisterAsync("c1", "db", "SELECT 2", ct);

        Assert.Null(await registry.FindAsync(b, ct));
        Assert.Equal(new RegisteredQuery(a, "c1", "db", "SELECT 1"), await registry.FindAsync(a, ct));
    }

    [Fact]
    public async Task Annotation_rescan_keeps_reviewed_columns_and_drops_stale_flags()
    {
        var store = new JsonColumnAnnotationStore(TempFile("annotations.json"));
        static ColumnRiskFlag Flag(string column) => new("public", "users", column, "text", "pii", 0.9);

        // The second scan flags only tckn. Email survives with its meaning because it was
        // confirmed in between. Phone, flagged but never reviewed, is dropped, and the schema
        // version moves to v2.
        await store.SaveScanAsync("c1", "db", "v1", [Flag("email"), Flag("phone")]);
        await store.SaveDecisionsAsync("c1", "db", [new ColumnDecision("public", "users", "email", "E-posta", AnnotationStatus.Confirmed)]);
        await store.SaveScanAsync("c1", "db", "v2", [Flag("tckn")]);

        var state = await store.GetAsync("c1", "db");
        Assert.Equal("v2", state.SchemaVersion);
        Assert.Equal(
            ["public.users.email:Confirmed", "public.users.tckn:Flagged"],
            state.Entries.Select(e => $"{e.QualifiedColumn}:{e.Status}").Order());
        Assert.Equal("E-posta", (await store.GetConfirmedMeaningsAsync("c1", "db"))["public.users.email"]);
    }
}
