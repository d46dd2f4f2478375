namespace WelreZo.Core.Querying;

/// <summary>SQL registered under a query id for one connection and database.</summary>
public sealed record RegisteredQuery(string QueryId, string ConnectionId, string Database, string Sql);

/// <summary>Row and timeout limits: unset or non-positive values read as the profile defaults.</summary>
public static class QueryLimits
{
    public const int DefaultMaxRows = 5000;
    public const int DefaultTimeoutSeconds = 30;

    public static int NormalizeMaxRows(int? value) => value is > 0 ? value.Value : DefaultMaxRows;

    public static int NormalizeTimeoutSeconds(int? value) => value is > 0 ? value.Value : DefaultTimeoutSeconds;
}
