namespace WelreZo.Core.Annotations;

/// <summary>One scanned or reviewed column of a database's review state.</summary>
public sealed record ColumnReviewEntry(
    string Schema,
    string Table,
    string Column,
    string DataType,
    string? Guess,
    double Confidence,
    string? Meaning,
    AnnotationStatus Status)
{
    public string QualifiedColumn => $"{Schema}.{Table}.{Column}";
}

/// <summary>A person's decision on one column.</summary>
public sealed record ColumnDecision(string Schema, string Table, string Column, string? Meaning, AnnotationStatus Status);
