namespace WelreZo.Core.Llm;

/// <summary>
/// Cloud routes requests through the relay rather than to a model vendor.
/// </summary>
public enum LlmProviderKind
{
    Gemini,
    Claude,
    OpenAI,
    Ollama,
    /// <summary>The cloud relay.</summary>
    Cloud,
}
