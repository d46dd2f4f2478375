namespace WelreZo.Core.Llm;

/// <summary>
/// Supplies per-call LLM credentials (Run 5, Block 32). <c>LlmHttpClient</c> reads these fresh at each
/// call to (a) build the <c>Authorization: Bearer</c> header and (b) stamp the Python <c>llm_client</c>
/// with the operator's configured model. <c>None</c> is the offline default.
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
