using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using WelreZo.Tests.Cloud;
using Xunit;

namespace WelreZo.Tests.Api;

/// <summary>
/// xUnit hands the same ApiFixture to every test class marked with Collection("api") and runs those
/// tests one after another, not in parallel.
/// </summary>
[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>;

/// <summary>
/// The program as Program.cs joins it, against the stand-in relay and the test PostgreSQL, with its data
/// folder in a fresh temporary directory.
/// </summary>
public sealed class ApiFixture : IAsyncLifetime
{
    public const string MemberEmail = "uye@example.com";

    private readonly RelayFixture _relay = new();

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _relay.InitializeAsync();
        // This is set before the factory and client are created so the program's configuration can
        // find the relay address.
        Environment.SetEnvironmentVariable("Cloud__BaseUrl", _relay.BaseUrl.ToString());
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();

        await using var connection = new NpgsqlConnection(TestDatabases.Postgres);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand("""
            DROP TABLE IF EXISTS magaza_siparis, magaza_musteri;
            CREATE TABLE magaza_musteri (id int PRIMARY KEY, ad text NOT NULL, sehir text, email text, bakiye int);
            COMMENT ON TABLE magaza_musteri IS 'Mağaza müşterileri';
            CREATE TABLE magaza_siparis (id int PRIMARY KEY, musteri_id int REFERENCES magaza_musteri(id), tutar numeric);
            INSERT INTO magaza_musteri VALUES (1, 'Ayşe', 'İzmir', 'ayse@example.com', 10), (2, 'Mehmet', 'Ankara', 'mehmet@example.com', 0);
            INSERT INTO magaza_siparis VALUES (1, 1, 120.5), (2, 2, 80);
            """, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>The whole test run keeps its WelreZo folder (ApplicationData) in a fresh temporary directory.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("welrezo-tests-").FullName);

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Factory.DisposeAsync();
        await _relay.DisposeAsync();
    }
}
