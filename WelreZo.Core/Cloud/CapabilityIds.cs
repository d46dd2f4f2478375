namespace WelreZo.Core.Cloud;

/// <summary>
/// Capability identifiers granted by the cloud relay.
/// </summary>
public static class CapabilityIds
{
    /// <summary>Manage connections.</summary>
    public const string ConnectionsManage = "connections.manage";

    /// <summary>View generated SQL.</summary>
    public const string SqlView = "sql.view";

    /// <summary>Run SQL against a connection.</summary>
    public const string SqlExecute = "sql.execute";

    /// <summary>Explore the schema.</summary>
    public const string SchemaExplore = "schema.explore";
}
