using Npgsql;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;

namespace WelreZo.Infrastructure.Schema;

/// <summary>
/// PostgreSQL schema provider. Reads the system catalogs (<c>pg_class</c>, <c>pg_attribute</c>,
/// <c>pg_constraint</c>) of the connection's database, across every user schema: everything but
/// <c>pg_*</c> and <c>information_schema</c>.
/// </summary>
public sealed class PostgreSqlSchemaProvider : ISchemaProvider
{
    private const int SchemaCommandTimeoutSeconds = 30;

    /// <summary>Relations a query can read: tables, partitioned tables, views, materialized and foreign tables.</summary>
    private const string UserRelations =
        "c.relkind IN ('r','p','v','m','f') AND NOT c.relispartition " +
        "AND n.nspname <> 'information_schema' AND n.nspname NOT LIKE 'pg\\_%' " +
        "AND has_table_privilege(c.oid, 'SELECT')";

    /// <summary>Schema, table, comment.</summary>
    private const string TablesSql =
        "SELECT n.nspname, c.relname, obj_description(c.oid, 'pg_class') " +
        "FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "WHERE " + UserRelations + " " +
        "ORDER BY n.nspname, c.relname;";

    /// <summary>Schema, table, column, type (as declared, e.g. character varying(50)), nullable, comment.</summary>
    private const string ColumnsSql =
        "SELECT n.nspname, c.relname, a.attname, format_type(a.atttypid, a.atttypmod), NOT a.attnotnull, " +
        "col_description(c.oid, a.attnum) " +
        "FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "WHERE a.attnum > 0 AND NOT a.attisdropped AND " + UserRelations + " " +
        "ORDER BY n.nspname, c.relname, a.attnum;";

    /// <summary>Schema, table, column of every primary-key column.</summary>
    private const string PrimaryKeysSql =
        "SELECT n.nspname, c.relname, a.attname " +
        "FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "JOIN pg_attribute a ON a.attrelid = k.conrelid AND a.attnum = ANY (k.conkey) " +
        "WHERE k.contype = 'p' AND " + UserRelations + ";";

    /// <summary>
    /// Schema, table, column, referenced schema, referenced table, referenced column; a composite key gives
    /// one row per column pair, in key order.
    /// </summary>
    private const string ForeignKeysSql =
        "SELECT n.nspname, c.relname, a.attname, rn.nspname, rc.relname, ra.attname " +
        "FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "JOIN pg_class rc ON rc.oid = k.confrelid JOIN pg_namespace rn ON rn.oid = rc.relnamespace " +
        "CROSS JOIN LATERAL unnest(k.conkey, k.confkey) WITH ORDINALITY AS u(col, refcol, pos) " +
        "JOIN pg_attribute a ON a.attrelid = k.conrelid AND a.attnum = u.col " +
        "JOIN pg_attribute ra ON ra.attrelid = k.confrelid AND ra.attnum = u.refcol " +
        "WHERE k.contype = 'f' AND " + UserRelations + " " +
        "ORDER BY n.nspname, c.relname, k.conname, u.pos;";

    /// <summary>
    /// Write access: the login may create schemas in the database, create in a user schema, or insert,
    /// update or delete in a user table. A superuser holds every privilege, so it reads as true.
    /// </summary>
    private const string WriteAccessSql =
        "SELECT has_database_privilege(current_database(), 'CREATE') " +
        "OR EXISTS (SELECT 1 FROM pg_namespace n WHERE n.nspname <> 'information_schema' " +
        "AND n.nspname NOT LIKE 'pg\\_%' AND has_schema_privilege(n.oid, 'CREATE')) " +
        "OR EXISTS (SELECT 1 FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
        "WHERE c.relkind IN ('r','p','v','f') AND n.nspname <> 'information_schema' AND n.nspname NOT LIKE 'pg\\_%' " +
        "AND has_table_privilege(c.oid, 'INSERT, UPDATE, DELETE'));";

    public DatabaseEngine Engine => DatabaseEngine.PostgreSql;

    /// <summary>
    /// Only cancellation escapes; every other failure, whether at open or at the probe query,
    /// reports false so the caller sees a plain reachable or unreachable answer.
    /// </summary>
    public async Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new NpgsqlConnection(profile.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new NpgsqlCommand("SELECT 1", conn)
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
        await using var conn = new NpgsqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // Templates and databases that refuse connections are left out, and so are those the login
        // lacks CONNECT on, sorted by name.
        await using var cmd = new NpgsqlCommand(
            "SELECT datname FROM pg_database " +
            "WHERE datallowconn AND NOT datistemplate AND has_database_privilege(datname, 'CONNECT') " +
            "ORDER BY datname;", conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var names = new List<string>();
        while (await r.ReadAsync(ct))
            names.Add(r.GetString(0));
        return names;
    }

    public async Task<bool?> HasWriteAccessAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(WriteAccessSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        return (bool)(await cmd.ExecuteScalarAsync(ct))!;
    }

    public async Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // The four reads run one after another because a connection holds one open reader at a time.
        var tables = await ReadTablesAsync(conn, ct);
        var columns = await ReadColumnsAsync(conn, ct);
        var primaryKeys = await ReadPrimaryKeysAsync(conn, ct);
        var foreignKeys = await ReadForeignKeysAsync(conn, ct);

        var list = new List<TableSchema>(tables.Count);
        // Tables keep the order the table query returned them in; each one takes its column and
        // foreign-key lists by exact (schema, name) match, an empty list when it has none.
        foreach (var (key, comment) in tables)
        {
            var cols = columns.TryGetValue(key, out var c) ? c : new List<ColumnSchema>();
            var fks = foreignKeys.TryGetValue(key, out var f) ? f : new List<ForeignKey>();
            var enriched = cols.Select(col => col with
                {
                    IsPrimaryKey = primaryKeys.Contains((key.Schema, key.Name, col.Name)),
                })
                .ToList();

            list.Add(new TableSchema(key.Schema, key.Name, comment, enriched, fks));
        }
        return new SchemaCatalog(list);
    }

    private readonly record struct TableKey(string Schema, string Name);

    private static async Task<List<(TableKey, string?)>> ReadTablesAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var results = new List<(TableKey, string?)>();
        await using var cmd = new NpgsqlCommand(TablesSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            results.Add((
                new TableKey(r.GetString(0), r.GetString(1)),
                NullIfEmpty(r, 2)));
        }
        return results;
    }

    private static async Task<Dictionary<TableKey, List<ColumnSchema>>> ReadColumnsAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ColumnSchema>>();
        await using var cmd = new NpgsqlCommand(ColumnsSql, conn)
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
                IsNullable:    r.GetBoolean(4),
                IsPrimaryKey:  false,
                Comment:       NullIfEmpty(r, 5));
            if (!dict.TryGetValue(k, out var list))
                dict[k] = list = new List<ColumnSchema>();
            list.Add(c);
        }
        return dict;
    }

    private static async Task<HashSet<(string Schema, string Name, string Column)>> ReadPrimaryKeysAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var set = new HashSet<(string, string, string)>();
        await using var cmd = new NpgsqlCommand(PrimaryKeysSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            set.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        return set;
    }

    private static async Task<Dictionary<TableKey, List<ForeignKey>>> ReadForeignKeysAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ForeignKey>>();
        await using var cmd = new NpgsqlCommand(ForeignKeysSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var k = new TableKey(r.GetString(0), r.GetString(1));
            var fk = new ForeignKey(
                Column:    r.GetString(2),
                RefSchema: r.GetString(3),
                RefTable:  r.GetString(4),
                RefColumn: r.GetString(5));
            if (!dict.TryGetValue(k, out var list))
                dict[k] = list = new List<ForeignKey>();
            list.Add(fk);
        }
        return dict;
    }

    /// <summary>A database null and an empty string both become null.</summary>
    private static string? NullIfEmpty(NpgsqlDataReader r, int ordinal)
    {
        if (r.IsDBNull(ordinal)) return null;
        var s = r.GetString(ordinal);
        return string.IsNullOrEmpty(s) ? null : s;
    }
}
