/*
 * Reads schema metadata from a MySQL-family server using the connection string in a
 * ConnectionProfile, and each public method opens and disposes its own connection. GetSchemaAsync
 * runs four queries one after another on a single connection: tables, columns, primary keys and
 * foreign keys. It groups the column and foreign key rows by a (schema, table) key, marks the
 * primary key columns, and builds a SchemaCatalog in the order the tables query returned its rows.
 * The SQL texts and the command timeout come from elsewhere in this partial class.
 */
using System.Data.Common;
using MySqlConnector;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;

namespace WelreZo.Infrastructure.Schema;

/// <summary>
/// MySQL / MariaDB / MySQL-compatible (Aurora, Percona, etc.) schema provider.
/// Uses <c>information_schema</c> which is uniform across the whole family.
/// </summary>
public sealed partial class MySqlSchemaProvider : ISchemaProvider
{
    public DatabaseEngine Engine => DatabaseEngine.MySql;

    /// <summary>
    /// Any failure to open the connection or run the probe query returns false. Cancellation is
    /// rethrown instead, so a cancelled check is not reported as a bad connection.
    /// </summary>
    public async Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new MySqlConnection(profile.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand("SELECT 1", conn)
            {
                CommandTimeout = SchemaCommandTimeoutSeconds
            };
            await cmd.ExecuteScalarAsync(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // Only user schemas are listed, because the four system schema names are filtered out on
        // the server. The rows come back ordered by name.
        await using var cmd = new MySqlCommand(
            "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA " +
            "WHERE SCHEMA_NAME NOT IN ('mysql','information_schema','performance_schema','sys') " +
            "ORDER BY SCHEMA_NAME;", conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var names = new List<string>();
        while (await r.ReadAsync(ct))
            names.Add(r.GetString(0));
        return names;
    }

    /// <summary>
    /// True when the login holds INSERT, UPDATE, DELETE or CREATE globally, on the connection's database,
    /// or on one of its tables or columns.
    /// </summary>
    public async Task<bool?> HasWriteAccessAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(WriteAccessSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        // Any nonzero scalar means write access, so although the return type allows null, this
        // method always yields true or false.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) != 0;
    }

    public async Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // Each helper disposes its reader before it returns, and the next query only starts after
        // that. This order lets all four commands share one connection, which carries a single
        // open reader at a time.
        var tables = await ReadTablesAsync(conn, ct);
        var columns = await ReadColumnsAsync(conn, ct);
        var primaryKeys = await ReadPrimaryKeysAsync(conn, ct);
        var foreignKeys = await ReadForeignKeysAsync(conn, ct);

        var list = new List<TableSchema>(tables.Count);
        // A table with no column rows or no foreign key rows still appears, with empty lists, so
        // the tables query alone decides which tables are included.
        foreach (var (key, comment) in tables)
        {
            var cols = columns.TryGetValue(key, out var c) ? c : new List<ColumnSchema>();
            var fks = foreignKeys.TryGetValue(key, out var f) ? f : new List<ForeignKey>();

            // The with expression copies each column record and only sets IsPrimaryKey. For
            // example, if the key is (shop, orders) and the set holds (shop, orders, id), the
            // column id is marked true and every other column stays false.
            var enriched = cols.Select(col => col with
                {
                    IsPrimaryKey = primaryKeys.Contains((key.Schema, key.Name, col.Name)),
                })
                .ToList();

            list.Add(new TableSchema(key.Schema, key.Name, comment, enriched, fks));
        }
        return new SchemaCatalog(list);
    }

    /// <summary>
    /// Record struct value equality lets two keys built from separate readers match whenever their
    /// schema and table names are equal.
    /// </summary>
    private readonly record struct TableKey(string Schema, string Name);

    private static async Task<List<(TableKey, string?)>> ReadTablesAsync(MySqlConnection conn, CancellationToken ct)
    {
        var results = new List<(TableKey, string?)>();
        await using var cmd = new MySqlCommand(TablesSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Ordinals 0 and 1 are the schema and table names, and ordinal 2 is the optional table
            // comment.
            results.Add((
                new TableKey(r.GetString(0), r.GetString(1)),
                NullIfEmpty(r, 2)));
        }
        return results;
    }

    private static async Task<Dictionary<TableKey, List<ColumnSchema>>> ReadColumnsAsync(MySqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ColumnSchema>>();
        await using var cmd = new MySqlCommand(ColumnsSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var k = new TableKey(r.GetString(0), r.GetString(1));
            var c = new ColumnSchema(
                Name:          r.GetString(2),
                DataType:      r.GetString(3),
                IsNullable:    string.Equals(r.GetString(4), "YES", StringComparison.OrdinalIgnoreCase),
                IsPrimaryKey:  false,
                Comment:       NullIfEmpty(r, 5));
            // Columns are appended in reader order, so a table's column order follows the row
            // order of the columns query.
            if (!dict.TryGetValue(k, out var list))
                dict[k] = list = new List<ColumnSchema>();
            list.Add(c);
        }
        return dict;
    }

    private static async Task<HashSet<(string Schema, string Name, string Column)>> ReadPrimaryKeysAsync(MySqlConnection conn, CancellationToken ct)
    {
        // Each entry is a (schema, table, column) triple, which GetSchemaAsync checks against
        // every column. A repeated row adds nothing new to the set.
        var set = new HashSet<(string, string, string)>();
        await using var cmd = new MySqlCommand(PrimaryKeysSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            set.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        return set;
    }

    private static async Task<Dictionary<TableKey, List<ForeignKey>>> ReadForeignKeysAsync(MySqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ForeignKey>>();
        await using var cmd = new MySqlCommand(ForeignKeysSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var k = new TableKey(r.GetString(0), r.GetString(1));
            var fk = new ForeignKey(
                Column:        r.GetString(2),
                RefSchema:     r.GetString(3),
                RefTable:      r.GetString(4),
                RefColumn:     r.GetString(5));
            // A table can have several foreign keys, and a composite one adds one entry per
            // column.
            if (!dict.TryGetValue(k, out var list))
                dict[k] = list = new List<ForeignKey>();
            // Each foreign key row is appended in reader order, so a composite key keeps its
            // columns in the order the query returned them.
            list.Add(fk);
        }
        return dict;
    }

    /// <summary>
    /// Both SQL NULL and an empty string map to null. For example, a table whose comment is stored
    /// as an empty string ends up with a null Comment.
    /// </summary>
    private static string? NullIfEmpty(MySqlDataReader r, int ordinal)
    {
        if (r.IsDBNull(ordinal)) return null;
        var s = r.GetString(ordinal);
        return string.IsNullOrEmpty(s) ? null : s;
    }
}
