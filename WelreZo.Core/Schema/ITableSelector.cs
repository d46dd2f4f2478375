using WelreZo.Core.Llm;

namespace WelreZo.Core.Schema;

/// <summary>
/// Narrows a <see cref="SchemaCatalog"/> down to the tables a natural-language question needs.
/// </summary>
public interface ITableSelector
{
    /// <summary>
    /// The provider and credentials are passed in so that narrowing can use the LLM router.
    /// </summary>
    Task<TableSelection> SelectAsync(
        string question,
        SchemaCatalog catalog,
        ILlmProvider provider,
        LlmCredentials credentials,
        CancellationToken ct = default);
}
