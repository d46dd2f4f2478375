using System.Data.Common;
using WelreZo.Core.Querying;

namespace WelreZo.Infrastructure.Querying;

internal static class QueryReader
{
    /// <summary>
    /// Reads at most rowLimit rows; Truncated is true only when a further row exists. With rowLimit
    /// 0 or below no rows are kept.
    /// </summary>
    public static async Task<(List<QueryColumn> Columns, List<IReadOnlyList<object?>> Rows, bool Truncated)> ReadAsync(
        DbDataReader reader, int rowLimit, CancellationToken ct,
        Func<DbDataReader, int, object?>? readValue = null)
    {
        var getValue = readValue ?? ((r, i) => r.GetValue(i));
        var columns = new List<QueryColumn>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            columns.Add(new QueryColumn(reader.GetName(i), reader.GetDataTypeName(i)));
        }

        var rows = new List<IReadOnlyList<object?>>();
        var truncated = false;
        while (await reader.ReadAsync(ct))
        {
            // Checked after a successful read, so a limit of 100 with exactly 100 rows leaves
            // truncated false; the extra row is read but dropped.
            if (rows.Count >= rowLimit)
            {
                truncated = true;
                break;
            }

            var values = new object?[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = getValue(reader, i);
                // DBNull becomes null here because Cell expects a non-null value.
                values[i] = value is DBNull ? null : Cell(value);
            }

            rows.Add(values);
        }

        return (columns, rows, truncated);
    }

    /// <summary>
    /// Render a cell value as JSON-safe (not .NET internal):
    /// binary BLOB as base64 string, DATE/DATETIME/DATETIMEOFFSET as ISO-8601 ("o"),
    /// GUID as a hyphenated string; primitives as-is, the rest as ToString().
    /// </summary>
    private static object? Cell(object value) => value switch
    {
        byte[] bytes => Convert.ToBase64String(bytes),
        // Primitive/textual types stay as-is: numeric types, string and bool.
        bool or sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal or string => value,
        DateTime dt => dt.ToString("o"),
        DateTimeOffset dto => dto.ToString("o"),
        Guid guid => guid.ToString(),
        _ => value.ToString(),
    };
}
