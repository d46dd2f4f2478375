namespace WelreZo.Core.Schema;

/// <summary>
/// Tables holding migration and runtime state rather than business data. Recognized by name so
/// they stay out of retrieval and the generation prompt — a question about the data must never top
/// out on "__EFMigrationsHistory", a table whose only content is a version number and two machine
/// names. Pass <see cref="ISchemaService.GetSchemaAsync"/>'s <c>includeInfrastructure</c> to keep them.
/// </summary>
public static class InfrastructureTables
{
    /// <summary>Schemas that exist for infrastructure alone (Hangfire owns its own).</summary>
    private static readonly HashSet<string> Schemas =
        new(StringComparer.OrdinalIgnoreCase) { "hangfire" };

    /// <summary>Compared case-insensitively.</summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "__EFMigrationsHistory",
        "__MigrationHistory",
        "sysdiagrams",
        "flyway_schema_history",
        "schema_migrations",
        "DATABASECHANGELOG",
        "DATABASECHANGELOGLOCK",
    };

    /// <summary>Quartz scheduler state: QRTZ_JOB_DETAILS, QRTZ_TRIGGERS, and their whole family.</summary>
    private static readonly string[] Prefixes = ["QRTZ_"];

    public static bool IsWellKnown(string schema, string table)
    {
        // A whole infrastructure schema is excluded regardless of table name.
        if (Schemas.Contains(schema))
        {
            return true;
        }
        if (Names.Contains(table))
        {
            return true;
        }
        foreach (var prefix in Prefixes)
        {
            // Prefix match is case-insensitive, so lower-case qrtz_ tables are caught too.
            if (table.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The catalog without infrastructure tables — returned unchanged when there are none, so the
    /// common case keeps reference identity.
    /// </summary>
    public static SchemaCatalog WithoutInfrastructure(SchemaCatalog catalog)
    {
        var kept = catalog.Tables.Where(static t => !IsWellKnown(t.Schema, t.Name)).ToList();
        // Same count means nothing was removed, so the original catalog instance is returned.
        return kept.Count == catalog.Tables.Count ? catalog : new SchemaCatalog(kept);
    }
}
