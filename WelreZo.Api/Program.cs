/*
 * Sets up and runs the local HTTP API. It reads the loopback and cloud base addresses from
 * configuration, binds Kestrel to the loopback address, registers the application services as
 * singletons, maps the endpoint groups and blocks in Run. Local stores are wired in dependency
 * order: the cloud token store underlies the account-scoped paths, which in turn locate connection
 * profiles and registered queries.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using WelreZo.Api.Endpoints;
using WelreZo.Api.Security;
using WelreZo.Core.Annotations;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Llm;
using WelreZo.Core.Querying;
using WelreZo.Core.Schema;
using WelreZo.Core.Storage;
using WelreZo.Core.Telemetry;
using WelreZo.Infrastructure.Annotations;
using WelreZo.Infrastructure.Cloud;
using WelreZo.Infrastructure.Connections;
using WelreZo.Infrastructure.Querying;
using WelreZo.Infrastructure.Schema;
using WelreZo.Infrastructure.Security;
using WelreZo.Infrastructure.Storage;
using WelreZo.Infrastructure.Telemetry;

var builder = WebApplication.CreateBuilder(args);

// Both base addresses are required; a missing setting throws here, before the host is built.
var loopback = new LoopbackServerOptions
{
    BaseUrl = builder.Configuration["Loopback:BaseUrl"] ?? throw new InvalidOperationException("Loopback:BaseUrl ayarı eksik."),
};
var cloudBaseUrl = new Uri(builder.Configuration["Cloud:BaseUrl"] ?? throw new InvalidOperationException("Cloud:BaseUrl ayarı eksik."));
builder.WebHost.UseUrls(loopback.BaseUrl);
// Enums such as DatabaseEngine travel as their names in request and response JSON rather than as
// numbers.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var services = builder.Services;
services.AddSingleton(loopback);
services.AddSingleton<OAuthPendingStateStore>();
services.AddSingleton<CapabilityGate>();
services.AddHttpClient("cloud", http => http.BaseAddress = cloudBaseUrl);
// Each call hands out a client from the named "cloud" registration, so relative paths such as
// "v1/ping" resolve against Cloud:BaseUrl.
HttpClient Cloud(IServiceProvider sp) => sp.GetRequiredService<IHttpClientFactory>().CreateClient("cloud");

// Local storage: secrets protected per user, connection files per signed-in account.
services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
services.AddSingleton<ICloudTokenStore>(sp => new FileCloudTokenStore(sp.GetRequiredService<ISecretProtector>()));
services.AddSingleton<IAccountDataPaths>(sp => new AccountScopedDataPaths(sp.GetRequiredService<ICloudTokenStore>()));
services.AddSingleton<IConnectionProfileStore>(sp => new JsonConnectionProfileStore(
    sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<IAccountDataPaths>()));
services.AddSingleton<IQueryRegistry>(sp => new JsonQueryRegistry(
    sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<IAccountDataPaths>()));
services.AddSingleton<IColumnAnnotationStore>(_ => new JsonColumnAnnotationStore());
services.AddSingleton<IConnectionStringDescriber, ConnectionStringDescriber>();
services.AddSingleton<IConnectionBundleCodec, ConnectionBundleCodec>();
services.AddSingleton<IConnectionImportInspector, ConnectionImportInspector>();

// Databases: a schema reader and a read-only executor per engine.
services.AddSingleton<ISchemaProvider, PostgreSqlSchemaProvider>();
// The same interface is registered once per engine. Resolving an IEnumerable of it yields all four
// registrations, while a single resolution yields only the last one registered.
services.AddSingleton<ISchemaProvider, SqlServerSchemaProvider>();
services.AddSingleton<ISchemaProvider, MySqlSchemaProvider>();
services.AddSingleton<ISchemaProvider, OracleSchemaProvider>();
services.AddSingleton<ISchemaService, CachingSchemaService>();
services.AddSingleton<IQueryExecutor, NpgsqlQueryExecutor>();
services.AddSingleton<IQueryExecutor, SqlServerQueryExecutor>();
services.AddSingleton<IQueryExecutor, MySqlQueryExecutor>();
services.AddSingleton<IQueryExecutor, OracleQueryExecutor>();
services.AddSingleton<ISqlSafetyGuard, ParserSqlSafetyGuard>();
services.AddSingleton<ITableSelector>(_ => new HybridTableSelector());

// The cloud relay: session, reachability and the model.
services.AddSingleton<ICloudSession>(sp => new CloudSessionClient(Cloud(sp), sp.GetRequiredService<ICloudTokenStore>()));
services.AddSingleton<ICloudReachability>(sp => new CloudReachability(Cloud(sp)));
services.AddSingleton(sp => new CloudLlmProvider(Cloud(sp), sp.GetRequiredService<ICloudSession>()));
// These three registrations forward to the one CloudLlmProvider singleton, so generation,
// verification and the risk scan share a single instance and its HttpClient.
services.AddSingleton<ILlmProvider>(sp => sp.GetRequiredService<CloudLlmProvider>());
services.AddSingleton<ICloudQueryVerifier>(sp => sp.GetRequiredService<CloudLlmProvider>());
services.AddSingleton<ISchemaRiskScanner>(sp => sp.GetRequiredService<CloudLlmProvider>());
// The telemetry identity is read or created when this singleton is first resolved, not at startup.
services.AddSingleton<ITelemetry>(sp => new HttpTelemetryClient(Cloud(sp), CreateTelemetryIdentity(),
    sp.GetRequiredService<ILogger<HttpTelemetryClient>>()));

// All registrations must be made before Build; after it, the service collection is read-only.
var app = builder.Build();
app.MapHealthEndpoints();
app.MapAuthEndpoints();
app.MapConnectionEndpoints();
app.MapBundleEndpoints();
app.MapGenerateEndpoints();
app.MapQueryEndpoints();
app.MapAnnotationEndpoints();
app.Run();

// The install id is kept in the WelreZo folder, so events of one installation share it across runs.
static TelemetryIdentity CreateTelemetryIdentity()
{
    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo");
    Directory.CreateDirectory(dir);
    var path = Path.Combine(dir, "install-id");
    if (!File.Exists(path))
    {
        // Written only on the first run: a new Guid in "n" format, 32 hex digits with no hyphens;
        // later runs reuse it.
        File.WriteAllText(path, Guid.NewGuid().ToString("n"));
    }
    // An assembly without a version reports "0.0.0".
    var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
    // Trim drops any whitespace or trailing newline, should the file have been edited by hand.
    return new TelemetryIdentity(File.ReadAllText(path).Trim(), version);
}

public partial class Program;
