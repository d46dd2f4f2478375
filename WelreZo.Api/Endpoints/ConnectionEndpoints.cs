/*
 * Manages stored connection profiles through list, single lookup, create or update, delete and
 * connection test routes. Save and test share password carry-over: a string sent for an existing
 * profile gets its password from the stored string through the describer, so clients can resend a
 * string without the secret. Save tests the connection through the schema service before storing,
 * then invalidates that id in the schema service, as delete also does. Connection string
 * descriptions appear only for callers holding connections.manage, decided by the route's
 * capability requirement or by the gate.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using WelreZo.Api.Contracts;
using WelreZo.Api.Security;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Querying;
using WelreZo.Core.Schema;
using WelreZo.Core.Telemetry;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// Baglanti yonetimi uclari. Liste/detay herkese acik; ekle/guncelle/sil/test
/// connections.manage ister.
/// </summary>
public static class ConnectionEndpoints
{
    /// <summary>
    /// Shared denial text for the save, delete and test routes.
    /// </summary>
    private const string ManageDenied =
        "Bağlantı yönetimi yetkiniz yok. Bağlantıları yöneticiniz kurar; hazır bağlantıları Sorgu ekranından kullanabilirsiniz.";

    public static IEndpointRouteBuilder MapConnectionEndpoints(this IEndpointRouteBuilder app)
    {
        // The list never carries connection string descriptions, because a null describer is
        // passed for every item.
        app.MapGet("/api/connections", async Task<IResult>(
                IConnectionProfileStore store, CancellationToken ct) =>
            ApiResults.Ok(
                (await store.GetAllAsync(ct)).Select(p => ToSummary(p, null)).ToList()));

        // Tek baglanti: baglanti dizesinin tarifi yalnizca connections.manage yetkisiyle doner.
        app.MapGet("/api/connections/{id}", async Task<IResult>(
                string id, IConnectionProfileStore store, IConnectionStringDescriber describer,
                CapabilityGate gate, CancellationToken ct) =>
            {
                var profile = await store.FindAsync(id, ct);
                if (profile is null)
                    return ApiResults.Fail(404, $"Baglanti bulunamadi: {id}");

                // Callers without the capability still get the profile, only with a null
                // connection string field.
                var includeSecret = await gate.HasAsync(CapabilityIds.ConnectionsManage, ct);
                return ApiResults.Ok(ToSummary(profile, includeSecret ? describer : null));
            });

        app.MapPost("/api/connections", async Task<IResult>(
                SaveConnectionRequest req, IConnectionProfileStore store, ISchemaService schema,
                IConnectionStringDescriber describer, ITelemetry telemetry, CancellationToken ct) =>
            {
                // Validate requires a connection string whenever the id is blank, so the
                // blank-string branch below is reached only with an id.
                var error = Validate(req);
                if (error is not null)
                    return ApiResults.Fail(400, error);

                var isNew = string.IsNullOrWhiteSpace(req.Id);
                // New ids are a fresh GUID in "n" format, 32 hex digits without hyphens. A
                // supplied id that matches nothing leaves existing null and creates a profile
                // under that id, with isNew false.
                var id = isNew ? Guid.NewGuid().ToString("n") : req.Id!;
                var existing = isNew ? null : await store.FindAsync(id, ct);

                string connectionString;
                if (string.IsNullOrWhiteSpace(req.ConnectionString))
                {
                    // A blank string means the stored one is kept, which requires the id to
                    // resolve to a saved profile.
                    if (existing is null)
                        return ApiResults.Fail(400, "Baglanti dizesi gerekli (korunacak kayitli bir baglanti bulunamadi).");
                    connectionString = existing.ConnectionString;
                }
                else if (existing is not null)
                {
                    // Kayitli baglantida sifre kayitli dizeden tasinir.
                    connectionString = describer.CarryOverPassword(
                        req.Engine, req.ConnectionString, existing.ConnectionString);
                }
                else
                {
                    connectionString = req.ConnectionString;
                }

                // Row limit and timeout pass through QueryLimits normalisation rather than being
                // stored as sent.
                var profile = new ConnectionProfile
                {
                    Id = id,
                    Name = req.Name.Trim(),
                    Engine = req.Engine,
                    ConnectionString = connectionString,
                    RowLimit = QueryLimits.NormalizeMaxRows(req.RowLimit),
                    TimeoutSeconds = QueryLimits.NormalizeTimeoutSeconds(req.TimeoutSeconds),
                };

                // Kaydetmeden once baglanti test edilir.
                try
                {
                    // A false result or any thrown exception stops the save with 400, so nothing
                    // is written for a connection that fails the test.
                    if (!await schema.TestConnectionAsync(profile, ct))
                        return ApiResults.Fail(400, "Baglanti kurulamadi. Bilgileri kontrol edip tekrar deneyin.");
                }
                catch (Exception ex)
                {
                    return ApiResults.Fail(400, $"Baglantiya ulasilamadi: {ex.Message}");
                }

                // Invalidation follows the save, so it happens only once the new profile is
                // stored. Telemetry counts creations only, not updates.
                await store.SaveAsync(profile, ct);
                schema.Invalidate(id);
                if (isNew)
                    telemetry.Track("connection_added");
                // The caller has passed the capability check, so the response includes the
                // description.
                return ApiResults.Ok(ToSummary(profile, describer));
            })
            .RequireCapability(CapabilityIds.ConnectionsManage, ManageDenied);

        app.MapDelete("/api/connections/{id}", async Task<IResult>(
                string id, IConnectionProfileStore store, ISchemaService schema, CancellationToken ct) =>
            {
                // No existence check is made, so an unknown id is still reported as deleted.
                await store.DeleteAsync(id, ct);
                schema.Invalidate(id);
                return ApiResults.Ok(new { deleted = id });
            })
            .RequireCapability(CapabilityIds.ConnectionsManage, ManageDenied);

        app.MapPost("/api/connections/test", async Task<IResult>(
                TestConnectionRequest req, IConnectionProfileStore store, ISchemaService schema,
                IConnectionStringDescriber describer, CancellationToken ct) =>
            {
                // Kayitli baglanti icin gelen dizede sifre kayitli dizeden tasinir.
                ConnectionProfile? profile;
                // There are three cases: a string, optionally with an id whose stored password is
                // borrowed; an id alone, which tests the stored profile; or neither, which fails
                // with 400. An id that matches nothing alongside a string tests the string as
                // sent.
                if (!string.IsNullOrWhiteSpace(req.ConnectionString))
                {
                    var existing = string.IsNullOrWhiteSpace(req.Id)
                        ? null
                        : await store.FindAsync(req.Id, ct);
                    var connectionString = existing is null
                        ? req.ConnectionString  // yeni ad-hoc test — kayitli parola yok
                        : describer.CarryOverPassword(req.Engine, req.ConnectionString, existing.ConnectionString);
                    // This temporary profile is never saved, and its row limit and timeout are not
                    // set here.
                    profile = new ConnectionProfile
                    {
                        Id = "ad-hoc",
                        Name = "ad-hoc",
                        Engine = req.Engine,
                        ConnectionString = connectionString,
                    };
                }
                else if (!string.IsNullOrWhiteSpace(req.Id))
                {
                    profile = await store.FindAsync(req.Id, ct);
                }
                else
                {
                    return ApiResults.Fail(400, "Test icin baglanti dizesi veya kayitli baglanti kimligi gerekli.");
                }

                if (profile is null)
                    return ApiResults.Fail(404, "Baglanti bulunamadi.");

                try
                {
                    // Unlike save, a failed test or an exception returns 200 with a false flag and
                    // the message.
                    if (!await schema.TestConnectionAsync(profile, ct))
                        return ApiResults.Ok(
                            new TestConnectionResult(false, "Baglanti kurulamadi.", null));

                    var warning = await BuildWriteAccessWarningAsync(schema, profile, ct);
                    return ApiResults.Ok(
                        new TestConnectionResult(true, "Baglanti basarili.", warning));
                }
                catch (Exception ex)
                {
                    return ApiResults.Ok(new TestConnectionResult(false, ex.Message, null));
                }
            })
            .RequireCapability(CapabilityIds.ConnectionsManage, ManageDenied);

        return app;
    }

    /// <summary>
    /// Hesabin yazma yetkisi varsa uyari metni doner; yoksa ya da bilinmiyorsa <c>null</c>.
    /// </summary>
    private static async Task<string?> BuildWriteAccessWarningAsync(
        ISchemaService schema, ConnectionProfile profile, CancellationToken ct) =>
        (await schema.HasWriteAccessAsync(profile, ct)) == true
            ? "Bu hesabin yazma yetkisi var. WelreZo yalnizca SELECT calistirir; ek guvenlik icin salt-okunur (db_datareader) bir hesap onerilir."
            : null;

    /// <summary>
    /// A null describer yields a null ConnectionString, which is how the routes above hide
    /// descriptions.
    /// </summary>
    private static ConnectionSummary ToSummary(
        ConnectionProfile p, IConnectionStringDescriber? describer) => new(
        p.Id, p.Name, p.Engine, p.RowLimit, p.TimeoutSeconds,
        ConnectionString: describer?.Describe(p.Engine, p.ConnectionString));

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. The connection string is
    /// required only when no id is given, since an update may keep the stored one.
    /// </summary>
    private static string? Validate(SaveConnectionRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Name))
            return "Baglanti adi gerekli.";
        if (string.IsNullOrWhiteSpace(req.Id) && string.IsNullOrWhiteSpace(req.ConnectionString))
            return "Baglanti dizesi gerekli.";
        return null;
    }
}
