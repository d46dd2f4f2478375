using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using WelreZo.Core.Connections;

namespace WelreZo.Infrastructure.Connections;

/// <summary>
/// Points a profile at another database on the same server, for the executors and the schema service.
/// The database is set through the driver's connection-string builder, so quoting stays correct.
/// </summary>
public static class ConnectionDatabaseOverride
{
    /// <summary>
    /// A blank database gives the profile back unchanged; otherwise a copy whose connection string names that
    /// database. An Oracle string names no database, so an Oracle profile stays as it is.
    /// </summary>
    public static ConnectionProfile WithDatabase(ConnectionProfile profile, string? database)
    {
        if (string.IsNullOrWhiteSpace(database))
        {
            return profile;
        }

        return profile.Engine switch
        {
            DatabaseEngine.PostgreSql => profile with
            {
                ConnectionString = new NpgsqlConnectionStringBuilder(profile.ConnectionString) { Database = database }.ConnectionString,
            },
            DatabaseEngine.MySql => profile with
            {
                ConnectionString = new MySqlConnectionStringBuilder(profile.ConnectionString) { Database = database }.ConnectionString,
            },
            DatabaseEngine.SqlServer => profile with
            {
                ConnectionString = new SqlConnectionStringBuilder(profile.ConnectionString) { InitialCatalog = database }.ConnectionString,
            },
            _ => profile,
        };
    }
}
