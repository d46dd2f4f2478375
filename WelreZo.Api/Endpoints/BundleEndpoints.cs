/*
 * Exports chosen connection profiles as a password-encrypted bundle sent back in base64, and
 * imports such bundles in two steps. Inspect decrypts the bundle and reports each profile's target
 * and whether it is allowed. Commit decrypts it again and saves the selected, allowed profiles.
 * Both import routes go through TryDecrypt and keep nothing between calls, so the client must
 * resend the file and password on commit. Export stamps the bundle with the organisation id from
 * the stored cloud token, and inspect compares that id against the current one.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using WelreZo.Api.Contracts;
using WelreZo.Api.Security;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// Secili baglantilari sifreli <c>.psconn</c> paketine (base64'lu) aktarma ve
/// paketten iceri alma uclari. Disa aktarma ve iceri alma (commit) connections.manage ister.
/// </summary>
public static class BundleEndpoints
{
    /// <summary>
    /// Used as the denial text for export only; the commit route passes its own import-specific
    /// message.
    /// </summary>
    private const string ManageDenied =
        "Bağlantı dışa aktarma yetkiniz yok. Bu işlemi hesap yöneticiniz yapabilir.";

    public static IEndpointRouteBuilder MapBundleEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/connections/export", async Task<IResult>(
                ExportConnectionsRequest req, IConnectionProfileStore store,
                IConnectionBundleCodec codec, ICloudTokenStore tokens, CancellationToken ct) =>
            {
                // Both checks run before the store is read, so an empty selection or password
                // fails without any lookup.
                if (req.ConnectionIds is null || req.ConnectionIds.Count == 0)
                    return ApiResults.Fail(400, "Dışa aktarılacak bağlantı seçilmedi.");
                if (string.IsNullOrEmpty(req.Password))
                    return ApiResults.Fail(400, "Parola gerekli.");

                var all = await store.GetAllAsync(ct);
                // Ids that match no stored profile are dropped silently, and the call fails with
                // 404 only when none match. For example, ids [a, x] with only a stored export just
                // a.
                var selected = all.Where(p => req.ConnectionIds.Contains(p.Id)).ToList();
                if (selected.Count == 0)
                    return ApiResults.Fail(404, "Seçili bağlantı bulunamadı.");

                // Without a stored token, or with a null org id, the bundle carries Guid.Empty,
                // and inspect then reports a different org whenever the importing side has a
                // non-empty org id.
                var orgId = (await tokens.LoadAsync(ct))?.OrgId ?? Guid.Empty;
                var bundle = new ConnectionBundle { OrgId = orgId, Profiles = selected };
                var base64 = Convert.ToBase64String(codec.Encrypt(bundle, req.Password));
                return ApiResults.Ok(new ExportConnectionsResult(base64, "welrezo-baglantilar.psconn"));
            })
            .RequireCapability(CapabilityIds.ConnectionsManage, ManageDenied);

        app.MapPost("/api/connections/import/inspect", async Task<IResult>(
                ImportConnectionsRequest req, IConnectionBundleCodec codec,
                IConnectionImportInspector inspector, ICloudTokenStore tokens, CancellationToken ct) =>
            {
                var (bundle, error) = TryDecrypt(codec, req);
                if (bundle is null)
                    return ApiResults.Fail(400, error!);

                var currentOrg = (await tokens.LoadAsync(ct))?.OrgId;
                // True when the importer has no token or an empty org id, and otherwise only when
                // the two ids match. The flag is only reported and does not filter the items.
                var sameOrg = currentOrg is null || currentOrg == Guid.Empty
                              || currentOrg == bundle.OrgId;

                // Every profile is listed, allowed or not, so rejection reasons can be shown
                // before committing.
                var items = bundle.Profiles
                    .Select(p => ToItem(p, inspector.Inspect(p))).ToList();
                return ApiResults.Ok(new ImportInspectResult(sameOrg, items));
            });

        app.MapPost("/api/connections/import/commit", async Task<IResult>(
                ImportConnectionsRequest req, IConnectionProfileStore store,
                IConnectionBundleCodec codec, IConnectionImportInspector inspector,
                CancellationToken ct) =>
            {
                var (bundle, error) = TryDecrypt(codec, req);
                if (bundle is null)
                    return ApiResults.Fail(400, error!);

                // A null or empty id list means every profile in the bundle is considered.
                var selectedIds = req.ConnectionIds is { Count: > 0 } ? req.ConnectionIds : null;
                var saved = 0;
                var skipped = new List<string>();
                foreach (var profile in bundle.Profiles)
                {
                    // Skipped collects both unselected and rejected ids without telling them
                    // apart. For example, a bundle of a, b and c with selection [a, c] and c
                    // rejected gives saved 1 and skipped [b, c].
                    if (selectedIds is not null && !selectedIds.Contains(profile.Id))
                    {
                        skipped.Add(profile.Id);
                        continue;
                    }

                    // Inspection runs again here because the inspect and commit requests share no
                    // state.
                    var inspection = inspector.Inspect(profile);
                    if (!inspection.Allowed)
                    {
                        skipped.Add(profile.Id);
                        continue;
                    }

                    await store.SaveAsync(profile, ct);
                    saved++;
                }

                return ApiResults.Ok(new ImportCommitResult(saved, skipped));
            })
            .RequireCapability(CapabilityIds.ConnectionsManage,
                "Bağlantı içe aktarma yetkiniz yok. Bu işlemi hesap yöneticiniz yapabilir.");

        return app;
    }

    /// <summary>
    /// Returns the bundle with a null error, or null with a message for empty input, bad base64 or
    /// a BundleException from the codec. Any other exception from Decrypt propagates to the route.
    /// </summary>
    private static (ConnectionBundle? Bundle, string? Error) TryDecrypt(
        IConnectionBundleCodec codec, ImportConnectionsRequest req)
    {
        if (string.IsNullOrEmpty(req.FileBase64) || string.IsNullOrEmpty(req.Password))
            return (null, "Dosya ve parola gerekli.");

        byte[] fileBytes;
        try
        {
            fileBytes = Convert.FromBase64String(req.FileBase64);
        }
        catch (FormatException)
        {
            return (null, "Geçerli bir WelreZo bağlantı dosyası değil.");
        }

        try
        {
            return (codec.Decrypt(fileBytes, req.Password), null);
        }
        catch (BundleException ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Host and database come from the inspection's target and are null when it has none.
    /// </summary>
    private static ImportItem ToItem(ConnectionProfile profile, ImportInspection inspection) =>
        new(profile.Id, profile.Name, profile.Engine.ToString(),
            inspection.Target?.Host, inspection.Target?.Database,
            inspection.Allowed, inspection.RejectReason);
}
