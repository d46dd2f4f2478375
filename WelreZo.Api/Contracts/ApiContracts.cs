using WelreZo.Core.Annotations;
using WelreZo.Core.Connections;

namespace WelreZo.Api.Contracts;

/// <summary>A still-flagged column that the generated SQL appears to use.</summary>
public sealed record UsedColumnFlag(string Schema, string Table, string Column, string? Guess);

/// <summary>Add or edit a connection; without Id it is new, without ConnectionString an edit keeps the stored one.</summary>
public sealed record SaveConnectionRequest(
    string? Id,
    string Name,
    DatabaseEngine Engine,
    string? ConnectionString = null,
    int? RowLimit = null,
    int? TimeoutSeconds = null);

/// <summary>A saved connection; ConnectionString is the password-free description, shown only to managers.</summary>
public sealed record ConnectionSummary(
    string Id,
    string Name,
    DatabaseEngine Engine,
    int RowLimit,
    int TimeoutSeconds,
    ConnectionDetails? ConnectionString);

public sealed record SaveAnnotationsRequest(string? Database, IReadOnlyList<ColumnDecision> Decisions);

public sealed record PeekColumnRequest(string? Database, string Schema, string Table, string Column);

public sealed record PeekColumnResult(IReadOnlyList<string?> Values, bool Truncated);
