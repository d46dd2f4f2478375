/*
 * Turns a connection string for SQL Server, PostgreSQL, MySQL or Oracle into a ConnectionDetails
 * summary (host, port, database, user, whether a password is present), and can copy a saved
 * password into a new connection string that has none. Both public methods pick a per-engine
 * helper by engine, and each helper parses with that driver's own connection string builder. An
 * argument, format or not-supported error makes Describe return null and CarryOverPassword return
 * the candidate unchanged. SQL Server and Oracle keep host and port inside Data Source, so the
 * splitter helpers break it apart, while Postgres and MySQL read host and port straight from their
 * builders.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using WelreZo.Core.Connections;

namespace WelreZo.Infrastructure.Connections;

/// <summary>
/// Decomposes a connection string into its editable pieces via the provider's <see cref="DbConnectionStringBuilder"/>,
/// and writes a recombined string back out the same way. That keeps quoting, escaping and engine-specific keyword
/// spellings correct (<c>server=</c> vs <c>host=</c>, <c>Integrated Security</c>, Oracle EZConnect) without anyone
/// having to hand-splice a connection string.
/// </summary>
public sealed partial class ConnectionStringDescriber : IConnectionStringDescriber
{
    public ConnectionDetails? Describe(DatabaseEngine engine, string connectionString)
    {
        // Blank input gives null before any builder is created, so an empty field reads as nothing
        // to describe instead of raising a parse error.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            // Any engine value other than the four handled ones falls to the default arm and
            // yields null.
            return engine switch
            {
                DatabaseEngine.SqlServer => DescribeSqlServer(connectionString),
                DatabaseEngine.PostgreSql => DescribePostgres(connectionString),
                DatabaseEngine.MySql => DescribeMySql(connectionString),
                DatabaseEngine.Oracle => DescribeOracle(connectionString),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException)
        {
            return null; // not a connection string the engine's driver recognises
        }
    }

    /// <summary>
    /// The stored password is put into the candidate only when the candidate has no password of its
    /// own and the stored string has one; on every other path, including blank input or an
    /// unhandled engine, the candidate comes back as given.
    /// </summary>
    public string? CarryOverPassword(DatabaseEngine engine, string? candidate, string? stored)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(stored))
        {
            return candidate;
        }

        try
        {
            return engine switch
            {
                DatabaseEngine.SqlServer => CarryOverSqlServer(candidate, stored),
                DatabaseEngine.PostgreSql => CarryOverPostgres(candidate, stored),
                DatabaseEngine.MySql => CarryOverMySql(candidate, stored),
                DatabaseEngine.Oracle => CarryOverOracle(candidate, stored),
                _ => candidate,
            };
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException)
        {
            // A parse failure in either string returns the candidate untouched rather than
            // throwing to the caller.
            return candidate;
        }
    }

    // ---- describe ------------------------------------------------------------------------------

    private static ConnectionDetails DescribeSqlServer(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        // A port is only reported when Data Source carries one after a comma; otherwise Port
        // becomes null through Nullify.
        var (host, port) = SplitSqlServerDataSource(builder.DataSource);

        return new ConnectionDetails
        {
            Host = Nullify(host),
            Port = Nullify(port),
            Database = Nullify(builder.InitialCatalog),
            User = Nullify(builder.UserID),
            HasPassword = !string.IsNullOrEmpty(builder.Password),
            IntegratedSecurity = builder.IntegratedSecurity,
        };
    }

    private static ConnectionDetails DescribePostgres(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        return new ConnectionDetails
        {
            Host = Nullify(builder.Host),
            Port = builder.Port.ToString(),
            Database = Nullify(builder.Database),
            User = Nullify(builder.Username),
            HasPassword = !string.IsNullOrEmpty(builder.Password),
        };
    }

    private static ConnectionDetails DescribeMySql(string connectionString)
    {
        var builder = new MySqlConnectionStringBuilder(connectionString);
        return new ConnectionDetails
        {
            Host = Nullify(builder.Server),
            Port = builder.Port.ToString(),
            Database = Nullify(builder.Database),
            User = Nullify(builder.UserID),
            HasPassword = !string.IsNullOrEmpty(builder.Password),
        };
    }

    private static ConnectionDetails DescribeOracle(string connectionString)
    {
        var builder = new OracleConnectionStringBuilder(connectionString);
        // Oracle has no separate database keyword in this form, so the service or SID parsed from
        // Data Source fills Database.
        var (host, port, service) = SplitOracleDataSource(builder.DataSource);

        return new ConnectionDetails
        {
            Host = Nullify(host),
            Port = Nullify(port),
            Database = Nullify(service),
            User = Nullify(builder.UserID),
            HasPassword = !string.IsNullOrEmpty(builder.Password),
        };
    }

    // ---- carry over ----------------------------------------------------------------------------

    private static string? CarryOverSqlServer(string candidate, string stored)
    {
        var builder = new SqlConnectionStringBuilder(candidate);
        // A candidate that has its own password, or that uses Integrated Security and needs none,
        // is returned as written.
        if (!string.IsNullOrEmpty(builder.Password) || builder.IntegratedSecurity)
        {
            return candidate;
        }

        var storedBuilder = new SqlConnectionStringBuilder(stored);
        if (string.IsNullOrEmpty(storedBuilder.Password))
        {
            return candidate;
        }

        builder.Password = storedBuilder.Password;
        // The result is the builder's own serialisation of every key, not the candidate text with
        // a password appended, so keyword spelling and order can differ from the input.
        return builder.ConnectionString;
    }

    private static string? CarryOverPostgres(string candidate, string stored)
    {
        var builder = new NpgsqlConnectionStringBuilder(candidate);
        // Unlike SQL Server, there is no integrated-security case, so only a password already in
        // the candidate stops the carry-over.
        if (!string.IsNullOrEmpty(builder.Password))
        {
            return candidate;
        }

        var storedBuilder = new NpgsqlConnectionStringBuilder(stored);
        if (string.IsNullOrEmpty(storedBuilder.Password))
        {
            return candidate;
        }

        builder.Password = storedBuilder.Password;
        return builder.ConnectionString;
    }

    private static string? CarryOverMySql(string candidate, string stored)
    {
        var builder = new MySqlConnectionStringBuilder(candidate);
        if (!string.IsNullOrEmpty(builder.Password))
        {
            return candidate;
        }

        var storedBuilder = new MySqlConnectionStringBuilder(stored);
        if (string.IsNullOrEmpty(storedBuilder.Password))
        {
            return candidate;
        }

        builder.Password = storedBuilder.Password;
        return builder.ConnectionString;
    }

    private static string? CarryOverOracle(string candidate, string stored)
    {
        var builder = new OracleConnectionStringBuilder(candidate);
        if (!string.IsNullOrEmpty(builder.Password))
        {
            return candidate;
        }

        var storedBuilder = new OracleConnectionStringBuilder(stored);
        if (string.IsNullOrEmpty(storedBuilder.Password))
        {
            return candidate;
        }

        builder.Password = storedBuilder.Password;
        return builder.ConnectionString;
    }

    // ---- data-source splitters -----------------------------------------------------------------

    /// <summary>
    /// SQL Server's <c>Data Source</c> is <c>host</c>, <c>host,port</c>, <c>host\instance</c>, <c>(local)</c> or
    /// an <c>np:</c>/<c>tcp:</c> form. The comma is the only sanctioned separator for a port.
    /// </summary>
    private static (string? Host, string? Port) SplitSqlServerDataSource(string? dataSource)
    {
        var value = dataSource?.Trim() ?? string.Empty;
        // LastIndexOf takes the final comma: "db01,1433" gives comma 4, host "db01" and port
        // "1433". ",1433" fails the comma > 0 test, and "db01," fails because the comma is the
        // last character, so both come back whole.
        var comma = value.LastIndexOf(',');
        if (comma > 0 && comma < value.Length - 1)
        {
            var portPart = value[(comma + 1)..].Trim();
            // A non-numeric tail such as "db01,abc" is not a port, and the whole value stays as
            // host; a "tcp:" prefix stays on the host.
            if (portPart.All(char.IsAsciiDigit))
            {
                return (value[..comma].Trim(), portPart);
            }
        }

        // An empty port, not null, is returned here; the describe step turns it into null.
        return (value, string.Empty);
    }

    /// <summary>
    /// Oracle's <c>Data Source</c> is EZConnect (<c>host:port/service</c>) or a TNS descriptor. Anything we can
    /// parse is split; the rest is handed back whole with host only, so the connection at least stays editable.
    /// </summary>
    private static (string? Host, string? Port, string? Service) SplitOracleDataSource(string? dataSource)
    {
        var value = dataSource?.Trim() ?? string.Empty;

        // Matches the whole value, for example "dbhost:1521/ORCL" gives host "dbhost", port
        // "1521", service "ORCL". A form without a port, such as "dbhost/ORCL", does not match
        // here.
        var ezConnect = EzConnectRegex().Match(value);
        if (ezConnect.Success)
        {
            return (ezConnect.Groups["host"].Value, ezConnect.Groups["port"].Value, ezConnect.Groups["service"].Value);
        }

        // The descriptor must contain HOST, then PORT, then SID in that order; one that names a
        // SERVICE_NAME and no SID fails and falls through to the whole-value return.
        var tns = TnsRegex().Match(value);
        if (tns.Success)
        {
            return (tns.Groups["host"].Value, tns.Groups["port"].Value, tns.Groups["sid"].Value);
        }

        return (value, string.Empty, string.Empty);
    }

    /// <summary>
    /// Turns blank strings into null, so an empty ConnectionDetails field always means the value
    /// was not given.
    /// </summary>
    private static string? Nullify(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<host>[^:/]+):(?<port>\d+)/(?<service>.+)$")]
    private static partial System.Text.RegularExpressions.Regex EzConnectRegex();

    /// <summary>
    /// Singleline lets the lazy .*? gaps span line breaks in a multi-line descriptor, and the first
    /// HOST in the text is the one captured.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"HOST\s*=\s*(?<host>[^)\s]+).*?PORT\s*=\s*(?<port>\d+).*?SID\s*=\s*(?<sid>[^)\s]+)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex TnsRegex();
}
