namespace WelreZo.Core.Annotations;

/// <summary>A column flagged as likely sensitive.</summary>
public sealed record ColumnRiskFlag(
    string Schema,
    string Table,
    string Column,
    string DataType,
    string Guess,
    double Confidence);
