namespace WelreZo.Core.Querying;

/// <summary>A single result-set column; <paramref name="DataType"/> is the ADO.NET type name.</summary>
/// <param name="Name">Column name.</param>
/// <param name="DataType">ADO.NET type name (e.g. <c>Int64</c>).</param>
public sealed record QueryColumn(string Name, string DataType);

/// <summary>
/// Read-only result of an <see cref="IQueryExecutor.ExecuteAsync"/> call. <c>Truncated</c> is
/// true when the read loop hit the row limit with the result set still non-exhausted.
/// </summary>
/// <param name="Columns">Result columns in declaration order.</param>
/// <param name="Rows">Row data (each inner list parallels <c>Columns</c>).</param>
/// <param name="RowCount">Number of rows materialised.</param>
/// <param name="Truncated">True when the read loop stopped at the row cap.</param>
/// <param name="ElapsedMs">Wall-clock query execution time in ms.</param>
public sealed record QueryResult(
    IReadOnlyList<QueryColumn> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    int RowCount,
    bool Truncated,
    long ElapsedMs);
