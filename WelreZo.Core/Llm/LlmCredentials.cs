namespace WelreZo.Core.Llm;

/// <summary>
/// Per-call LLM credentials: each <see cref="ILlmProvider"/> call takes them explicitly, with the
/// operator's configured model. <c>None</c> is the default.
/// </summary>
/// <param name="ApiKey">The runtime-stored API key.</param>
/// <param name="Model">The configured model string.</param>
public sealed record LlmCredentials(string ApiKey, string Model)
{
    /// <summary>Empty credentials — what an unauthenticated call sends.</summary>
    public static LlmCredentials None { get; } = new(string.Empty, string.Empty);

    /// <summary>
    /// Replaces the record's generated member printer, so ToString never shows the API key.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ApiKey = ");
        // An empty key prints as empty, which keeps None distinguishable from a configured key,
        // shown as ***.
        builder.Append(string.IsNullOrEmpty(ApiKey) ? ApiKey : "***");
        builder.Append(", Model = ");
        builder.Append(Model);
        return true;
    }
}
