/*
 * Builds the schema catalog handed to the model for one connection and database. It reads the
 * schema, allowing a cached copy, drops infrastructure tables, and then lays over what remains the
 * confirmed column meanings stored for that profile and database.
 */
using WelreZo.Core.Annotations;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;

namespace WelreZo.Api.Endpoints;

/// <summary>The catalog the model sees: cached, without infrastructure tables, with confirmed meanings laid over.</summary>
internal static class AiSchemaPipeline
{
    public static async Task<SchemaCatalog> BuildAsync(ConnectionProfile profile, string? database,
        ISchemaService schema, IColumnAnnotationStore annotations, CancellationToken ct)
    {
        var catalog = InfrastructureTables.WithoutInfrastructure(
            await schema.GetSchemaAsync(profile, database, forceRefresh: false, ct));
        var meanings = await annotations.GetConfirmedMeaningsAsync(profile.Id, database!, ct);
        return SchemaAnnotationOverlay.Apply(catalog, meanings);
    }
}
