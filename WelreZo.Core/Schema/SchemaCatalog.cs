namespace WelreZo.Core.Schema;

/// <summary>A snapshot of a database's tables.</summary>
public sealed record SchemaCatalog(IReadOnlyList<TableSchema> Tables)
{
    public int TableCount => Tables.Count;
}

/// <summary>One table or view with its columns and outgoing foreign keys.</summary>
public sealed record TableSchema(
    string Schema,
    string Name,
    string? Comment,
    IReadOnlyList<ColumnSchema> Columns,
    IReadOnlyList<ForeignKey> ForeignKeys)
{
    /// <summary>"schema.name", the shape foreign keys are compared in.</summary>
    public string QualifiedName => $"{Schema}.{Name}";
}

public sealed record ColumnSchema(string Name, string DataType, bool IsNullable, bool IsPrimaryKey, string? Comment);

/// <summary>A foreign-key column and the column it references.</summary>
public sealed record ForeignKey(string Column, string RefSchema, string RefTable, string RefColumn);
