/*
 * Records the selection method name, source and selected table counts, and selected table names.
 */
namespace WelreZo.Api.Contracts;

public sealed record TableSelectionInfo(
    string Method,
    int SourceTableCount,
    int SelectedCount,
    IReadOnlyList<string> SelectedTables);
