namespace WelreZo.Core.Annotations;

/// <summary>
/// A column flag as parsed from model output, without the column's data type.
/// </summary>
public sealed record RawColumnRiskFlag(
    string Schema,
    string Table,
    string Column,
    string Guess,
    double Confidence);
