using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace WelreZo.Api.Endpoints;

/// <summary>Database error texts: described with the engine's code, and cleaned before they go to the cloud.</summary>
internal static partial class DbErrorText
{
    /// <summary>
    /// The engine's message followed by "[error code: N]" (SQL Server's number, PostgreSQL's SQLSTATE,
    /// MySQL/MariaDB's number); Oracle's ORA- code is already in its message.
    /// </summary>
    public static string Describe(DbException ex)
    {
        var code = ex switch
        {
            SqlException sql => sql.Number.ToString(),
            PostgresException pg => pg.SqlState,
            MySqlException my => my.Number.ToString(),
            _ => null,
        };
        return code is null ? ex.Message : $"{ex.Message} [error code: {code}]";
    }

    /// <summary>The same text without what can carry row data: quoted literal values and DETAIL lines.</summary>
    public static string SanitizeForCloud(string error)
    {
        var withoutDetail = DetailLine().Replace(error, string.Empty);
        return QuotedLiteral().Replace(withoutDetail, "'?'").Trim();
    }

    [GeneratedRegex(@"^\s*DETAIL:.*(\r?\n)?", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex DetailLine();

    [GeneratedRegex(@"'(?:[^']|'')*'")]
    private static partial Regex QuotedLiteral();
}
