/*
 * Generates SQL for a natural-language question against a stored connection. The handler builds
 * the schema catalog through AiSchemaPipeline and has the table selector narrow it using the same
 * provider. It then asks the provider for SQL in the profile's dialect and row limit, passing
 * LlmCredentials.None to both calls. Cancellation propagates throughout, schema failures become
 * 502, and generation failures go through LlmErrorMapping.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using WelreZo.Api.Contracts;
using WelreZo.Api.Security;
using WelreZo.Core.Annotations;
using WelreZo.Core.Cloud;
using WelreZo.Core.Connections;
using WelreZo.Core.Llm;
using WelreZo.Core.Schema;

namespace WelreZo.Api.Endpoints;

/// <summary>
/// SQL üretme ucu: soru, kayıtlı bağlantının şeması ve satır limitiyle
/// sunucu tarafındaki sağlayıcıya gönderilir.
/// </summary>
public static class GenerateEndpoints
{
    public static IEndpointRouteBuilder MapGenerateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/connections/{id}/generate", async Task<IResult>(
                string id, GenerateSqlRequest req, IConnectionProfileStore store, ISchemaService schema,
                ILlmProvider provider, ITableSelector selector, IColumnAnnotationStore annotations,
                CancellationToken ct) =>
            {
                if (string.IsNullOrWhiteSpace(req.Question))
                    return ApiResults.Fail(400, "Soru gerekli.");

                var profile = await store.FindAsync(id, ct);
                if (profile is null)
                    return ApiResults.Fail(404, $"Bağlantı bulunamadı: {id}");

                SchemaCatalog catalog;
                try
                {
                    // req.Database is passed into the pipeline. Catching everything except
                    // cancellation turns schema read failures into 502 while a cancelled request
                    // still propagates.
                    catalog = await AiSchemaPipeline.BuildAsync(profile, req.Database, schema, annotations, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return ApiResults.Fail(502, $"Şema okunamadı: {ex.Message}");
                }

                var question = req.Question.Trim();
                // Selection runs outside any try block, so its exceptions propagate unmapped.
                var selection = await selector.SelectAsync(
                    question, catalog, provider, LlmCredentials.None, ct);

                // The row limit comes from the stored profile, not from the request.
                var generationRequest = new SqlGenerationRequest
                {
                    Question = question,
                    Schema = selection.Catalog,
                    Dialect = SqlDialects.For(profile.Engine),
                    RowLimit = profile.RowLimit,
                    Language = req.Language,
                };

                try
                {
                    var result = await provider.GenerateSqlAsync(
                        generationRequest, LlmCredentials.None, ct);
                    return ApiResults.Ok(result);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so a cancelled request is not turned into a provider error by the
                    // mapping below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Tüm hatalar merkezi eşlemeden geçer.
                    return LlmErrorMapping.ToFailureResult(ex);
                }
            })
            .RequireCapability(CapabilityIds.SqlView, "SQL görüntüleme yetkiniz yok. Sorularınızı Sorgu ekranından doğal dille sorabilirsiniz.");

        return app;
    }
}
