namespace WelreZo.Core.Schema;

/// <summary>
/// Records how the table set was narrowed for a question.
/// </summary>
public enum TableSelectionMethod
{
    /// <summary>No restriction applied; the entire catalog is used.</summary>
    FullSchema,

    /// <summary>Tables matched by keyword.</summary>
    Keyword,

    /// <summary>Tables picked by the LLM router.</summary>
    LlmRouted,
}
