using Microsoft.Data.SqlClient;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;

namespace WelreZo.Infrastructure.Schema;

/// <summary>
/// SQL Server / Azure SQL schema provider. Reads the catalog views (<c>sys.objects</c>, <c>sys.columns</c>,
/// <c>sys.foreign_key_columns</c>) of the connection's database across every schema; comments are the
/// <c>MS_Description</c> extended properties.
/// </summary>
public sealed class SqlServerSchemaProvider : ISchemaProvider
{
    private const int SchemaCommandTimeoutSeconds = 30;

    /// <summary>User tables and views; objects shipped with the server are left out.</summary>
    private const string UserObjects = "o.type IN ('U','V') AND o.is_ms_shipped = 0";

    /// <summary>Schema, table, comment.</summary>
    private const string TablesSql =
        "SELECT s.name, o.name, CAST(ep.value AS nvarchar(max)) " +
        "FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id " +
        "LEFT JOIN sys.extended_properties ep ON ep.class = 1 AND ep.major_id = o.object_id " +
        "AND ep.minor_id = 0 AND ep.name = 'MS_Description' " +
        "WHERE " + UserObjects + " " +
        "ORDER BY s.name, o.name;";

    /// <summary>Schema, table, column, type name, max length in bytes, precision, scale, nullable, comment.</summary>
    private const string ColumnsSql =
        "SELECT s.name, o.name, c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable, " +
        "CAST(ep.value AS nvarchar(max)) " +
        "FROM sys.columns c JOIN sys.objects o ON o.object_id = c.object_id " +
        "JOIN sys.schemas s ON s.schema_id = o.schema_id " +
        "JOIN sys.types t ON t.user_type_id = c.user_type_id " +
        "LEFT JOIN sys.extended_properties ep ON ep.class = 1 AND ep.major_id = c.object_id " +
        "AND ep.minor_id = c.column_id AND ep.name = 'MS_Description' " +
        "WHERE " + UserObjects + " " +
        "ORDER BY s.name, o.name, c.column_id;";

    /// <summary>Schema, table, column of every primary-key column.</summary>
    private const string PrimaryKeysSql =
        "SELECT s.name, o.name, c.name " +
        "FROM sys.indexes i " +
        "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
        "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
        "JOIN sys.objects o ON o.object_id = i.object_id JOIN sys.schemas s ON s.schema_id = o.schema_id " +
        "WHERE i.is_primary_key = 1 AND " + UserObjects + ";";

    /// <summary>
    /// Schema, table, column, referenced schema, referenced table, referenced column; a composite key gives
    /// one row per column pair, in key order.
    /// </summary>
    private const string ForeignKeysSql =
        "SELECT s.name, o.name, c.name, rs.name, ro.name, rc.name " +
        "FROM sys.foreign_key_columns fkc " +
        "JOIN sys.foreign_keys fk ON fk.object_id = fkc.constraint_object_id " +
        "JOIN sys.objects o ON o.object_id = fkc.parent_object_id JOIN sys.schemas s ON s.schema_id = o.schema_id " +
        "JOIN sys.columns c ON c.object_id = fkc.parent_object_id AND c.column_id = fkc.parent_column_id " +
        "JOIN sys.objects ro ON ro.object_id = fkc.referenced_object_id " +
        "JOIN sys.schemas rs ON rs.schema_id = ro.schema_id " +
        "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
        "WHERE " + UserObjects + " " +
        "ORDER BY s.name, o.name, fk.name, fkc.constraint_column_id;";

    /// <summary>
    /// Write access: sysadmin, db_owner, db_datawriter or db_ddladmin membership, INSERT, UPDATE, DELETE or
    /// CREATE TABLE granted on the database, or INSERT, UPDATE or DELETE granted on any user table or view.
    /// A db_datareader-only login reads as false.
    /// </summary>
    private const string WriteAccessSql =
        "SELECT CASE WHEN IS_SRVROLEMEMBER('sysadmin') = 1 " +
        "OR IS_ROLEMEMBER('db_owner') = 1 OR IS_ROLEMEMBER('db_datawriter') = 1 OR IS_ROLEMEMBER('db_ddladmin') = 1 " +
        "OR HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'INSERT') = 1 " +
        "OR HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'UPDATE') = 1 " +
        "OR HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'DELETE') = 1 " +
        "OR HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CREATE TABLE') = 1 " +
        "OR EXISTS (SELECT 1 FROM sys.objects o WHERE " + UserObjects + " AND (" +
        "HAS_PERMS_BY_NAME(QUOTENAME(SCHEMA_NAME(o.schema_id)) + '.' + QUOTENAME(o.name), 'OBJECT', 'INSERT') = 1 " +
        "OR HAS_PERMS_BY_NAME(QUOTENAME(SCHEMA_NAME(o.schema_id)) + '.' + QUOTENAME(o.name), 'OBJECT', 'UPDATE') = 1 " +
        "OR HAS_PERMS_BY_NAME(QUOTENAME(SCHEMA_NAME(o.schema_id)) + '.' + QUOTENAME(o.name), 'OBJECT', 'DELETE') = 1)) " +
        "THEN 1 ELSE 0 END;";

    public DatabaseEngine Engine => DatabaseEngine.SqlServer;

    /// <summary>
    /// Only cancellation escapes; every other failure, whether at open or at the probe query,
    /// reports false so the caller sees a plain reachable or unreachable answer.
    /// </summary>
    public async Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqlConnection(profile.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand("SELECT 1", conn)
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
        await using var conn = new SqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // Online user databases the login has access to; the system databases (ids 1-4: master,
        // tempdb, model, msdb) are left out, sorted by name.
        await using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases " +
            "WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 " +
            "ORDER BY name;", conn)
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
        await using var conn = new SqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand(WriteAccessSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    public async Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(profile.ConnectionString);
        await conn.OpenAsync(ct);

        // The four reads run one after another; without MARS a connection holds one open reader.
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

    private static async Task<List<(TableKey, string?)>> ReadTablesAsync(SqlConnection conn, CancellationToken ct)
    {
        var results = new List<(TableKey, string?)>();
        await using var cmd = new SqlCommand(TablesSql, conn)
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

    private static async Task<Dictionary<TableKey, List<ColumnSchema>>> ReadColumnsAsync(SqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ColumnSchema>>();
        await using var cmd = new SqlCommand(ColumnsSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var k = new TableKey(r.GetString(0), r.GetString(1));
            var c = new ColumnSchema(
                Name:          r.GetString(2),
                DataType:      FormatType(r.GetString(3), r.GetInt16(4), r.GetByte(5), r.GetByte(6)),
                IsNullable:    r.GetBoolean(7),
                IsPrimaryKey:  false,
                Comment:       NullIfEmpty(r, 8));
            if (!dict.TryGetValue(k, out var list))
                dict[k] = list = new List<ColumnSchema>();
            list.Add(c);
        }
        return dict;
    }

    private static async Task<HashSet<(string Schema, string Name, string Column)>> ReadPrimaryKeysAsync(SqlConnection conn, CancellationToken ct)
    {
        var set = new HashSet<(string, string, string)>();
        await using var cmd = new SqlCommand(PrimaryKeysSql, conn)
        {
            CommandTimeout = SchemaCommandTimeoutSeconds
        };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            set.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        return set;
    }

    private static async Task<Dictionary<TableKey, List<ForeignKey>>> ReadForeignKeysAsync(SqlConnection conn, CancellationToken ct)
    {
        var dict = new Dictionary<TableKey, List<ForeignKey>>();
        await using var cmd = new SqlCommand(ForeignKeysSql, conn)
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

    /// <summary>
    /// Formats a type the way it is declared: nvarchar(50), varchar(max), decimal(10,2). Lengths of the
    /// n-types are stored in bytes, two per character; -1 means max.
    /// </summary>
    private static string FormatType(string typeName, short maxLength, byte precision, byte scale) => typeName switch
    {
        "varchar" or "char" or "varbinary" or "binary" => $"{typeName}({(maxLength == -1 ? "max" : maxLength.ToString())})",
        "nvarchar" or "nchar" => $"{typeName}({(maxLength == -1 ? "max" : (maxLength / 2).ToString())})",
        "decimal" or "numeric" => $"{typeName}({precision},{scale})",
        _ => typeName
    };

    /// <summary>A database null and an empty string both become null.</summary>
    private static string? NullIfEmpty(SqlDataReader r, int ordinal)
    {
        if (r.IsDBNull(ordinal)) return null;
        var s = r.GetString(ordinal);
        return string.IsNullOrEmpty(s) ? null : s;
    }
}
