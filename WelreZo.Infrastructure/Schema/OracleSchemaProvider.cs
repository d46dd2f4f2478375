/*
 * Reads an Oracle schema's tables, columns, primary keys and foreign keys into a SchemaCatalog,
 * and offers a connection test and a one-entry database list. GetSchemaAsync opens one connection
 * and runs the readers in sequence on it: the current schema name first, then one query each for
 * tables, columns, primary keys and foreign keys. The column and foreign-key rows are grouped by
 * table name. The table list then drives the assembly, and primary-key membership is stamped onto
 * each column. Every command uses SchemaCommandTimeoutSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using WelreZo.Core.Connections;
using WelreZo.Core.Schema;

namespace WelreZo.Infrastructure.Schema
{
    /// <summary>
    /// Schema discovery for Oracle. Tables, columns and constraints are read from the data
    /// dictionary of the schema the connection resolves to; names are returned as stored.
    /// </summary>
    public sealed partial class OracleSchemaProvider : ISchemaProvider
    {
        public DatabaseEngine Engine => DatabaseEngine.Oracle;

        public async Task<bool> TestConnectionAsync(ConnectionProfile profile, CancellationToken ct = default)
        {
            // Any failure to open or query gives false. Cancellation is rethrown, so a cancelled
            // test is not reported as a bad connection.
            try
            {
                await using var conn = new OracleConnection(profile.ConnectionString);
                await conn.OpenAsync(ct);
                await using var cmd = new OracleCommand("SELECT 1 FROM DUAL", conn) { CommandTimeout = SchemaCommandTimeoutSeconds };
                await cmd.ExecuteScalarAsync(ct);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return false;
            }
        }

        public async Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionProfile profile, CancellationToken ct = default)
        {
            // An Oracle "database" is effectively the schema a connection resolves to; report it.
            await using var conn = new OracleConnection(profile.ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = new OracleCommand("SELECT SYS_CONTEXT('USERENV','CURRENT_SCHEMA') FROM DUAL", conn)
            { CommandTimeout = SchemaCommandTimeoutSeconds };
            var name = (await cmd.ExecuteScalarAsync(ct))?.ToString();
            // A null or blank schema name gives an empty list; otherwise the list holds exactly
            // one name.
            return string.IsNullOrWhiteSpace(name) ? Array.Empty<string>() : new[] { name };
        }

        public async Task<SchemaCatalog> GetSchemaAsync(ConnectionProfile profile, CancellationToken ct = default)
        {
            await using var conn = new OracleConnection(profile.ConnectionString);
            await conn.OpenAsync(ct);
            // The readers run one after another because they share this single open connection.
            var schema = await ReadCurrentSchemaAsync(conn, ct);
            var tables = await ReadTablesAsync(conn, ct);
            var columns = await ReadColumnsAsync(conn, ct);
            var primaryKeys = await ReadPrimaryKeysAsync(conn, ct);
            var foreignKeys = await ReadForeignKeysAsync(conn, schema, ct);

            // Only names returned by ReadTablesAsync become tables, so column or key rows for any
            // other name are dropped.
            var result = new List<TableSchema>(tables.Count);
            foreach (var (name, comment) in tables)
            {
                // A table with no column rows still appears, with empty column and foreign-key
                // lists.
                var cols = columns.TryGetValue(name, out var c) ? c : new List<ColumnSchema>();
                var fks = foreignKeys.TryGetValue(name, out var f) ? f : new List<ForeignKey>();
                // Columns are read with IsPrimaryKey false and replaced here by copies. The match
                // is on the exact (table, column) pair, so ("ORDERS","ID") marks ID only in
                // ORDERS.
                var withPk = cols.Select(col => col with
                {
                    IsPrimaryKey = primaryKeys.Contains((name, col.Name))
                }).ToList();
                result.Add(new TableSchema(schema, name, comment, withPk, fks));
            }
            return new SchemaCatalog(result);
        }

        private static async Task<string> ReadCurrentSchemaAsync(OracleConnection conn, CancellationToken ct)
        {
            await using var cmd = new OracleCommand("SELECT SYS_CONTEXT('USERENV','CURRENT_SCHEMA') FROM DUAL", conn)
            { CommandTimeout = SchemaCommandTimeoutSeconds };
            // A null result becomes an empty string, which is then stored as the schema on every
            // table.
            return (await cmd.ExecuteScalarAsync(ct))?.ToString() ?? string.Empty;
        }

        private static async Task<List<(string Name, string? Comment)>> ReadTablesAsync(OracleConnection conn, CancellationToken ct)
        {
            var list = new List<(string, string?)>();
            await using var cmd = new OracleCommand(TablesSql, conn) { CommandTimeout = SchemaCommandTimeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
            return list;
        }

        private static async Task<Dictionary<string, List<ColumnSchema>>> ReadColumnsAsync(OracleConnection conn, CancellationToken ct)
        {
            var dict = new Dictionary<string, List<ColumnSchema>>();
            await using var cmd = new OracleCommand(ColumnsSql, conn) { CommandTimeout = SchemaCommandTimeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var table = r.GetString(0);
                var dataType = r.GetString(2);
                // A null length becomes 0, which FormatType treats as having no length suffix.
                // Convert.ToInt32 accepts whatever numeric type the reader returns.
                var charLength = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3));
                var precision = r.IsDBNull(4) ? (int?)null : Convert.ToInt32(r.GetValue(4));
                var scale = r.IsDBNull(5) ? (int?)null : Convert.ToInt32(r.GetValue(5));

                // For example, NUMBER with precision 10 and scale 2 becomes "NUMBER(10,2)".
                var typeText = FormatType(dataType, charLength, precision, scale);
                var col = new ColumnSchema(
                    r.GetString(1),
                    typeText,
                    string.Equals(r.GetString(6), "Y", StringComparison.OrdinalIgnoreCase),
                    false,
                    r.IsDBNull(7) ? null : r.GetString(7));

                // Columns are grouped per table in reader order, so the order of ColumnsSql sets
                // the column order.
                if (!dict.TryGetValue(table, out var list))
                    dict[table] = list = new List<ColumnSchema>();
                list.Add(col);
            }
            return dict;
        }

        private static async Task<HashSet<(string Table, string Column)>> ReadPrimaryKeysAsync(OracleConnection conn, CancellationToken ct)
        {
            var set = new HashSet<(string Table, string Column)>();
            await using var cmd = new OracleCommand(PrimaryKeysSql, conn) { CommandTimeout = SchemaCommandTimeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                set.Add((r.GetString(0), r.GetString(1)));
            return set;
        }

        private static async Task<Dictionary<string, List<ForeignKey>>> ReadForeignKeysAsync(OracleConnection conn, string schema, CancellationToken ct)
        {
            var dict = new Dictionary<string, List<ForeignKey>>();
            await using var cmd = new OracleCommand(ForeignKeysSql, conn) { CommandTimeout = SchemaCommandTimeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var table = r.GetString(0);
                // The current schema is passed for every key, whatever schema the referenced table
                // is in.
                var fk = new ForeignKey(r.GetString(1), schema, r.GetString(2), r.GetString(3));
                if (!dict.TryGetValue(table, out var list))
                    dict[table] = list = new List<ForeignKey>();
                list.Add(fk);
            }
            return dict;
        }

        /// <summary>Formats an Oracle type the way the catalog reads naturally (VARCHAR2(50), NUMBER(10,2)).</summary>
        private static string FormatType(string typeName, int charLength, int? precision, int? scale) => typeName switch
        {
            "VARCHAR2" or "NVARCHAR2" or "CHAR" or "NCHAR" when charLength > 0 => $"{typeName}({charLength})",
            "NUMBER" when precision.HasValue && scale is > 0 => $"NUMBER({precision},{scale})",
            "NUMBER" when precision.HasValue => $"NUMBER({precision})",
            _ => typeName
        };
    }
}
