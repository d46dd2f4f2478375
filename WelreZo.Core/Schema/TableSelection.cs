namespace WelreZo.Core.Schema;

/// <summary>The narrowed catalog for one question and how it was chosen.</summary>
public sealed record TableSelection(
    SchemaCatalog Catalog,
    TableSelectionMethod Method,
    int SourceTableCount,
    IReadOnlyList<string> SelectedTables);
