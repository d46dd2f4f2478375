namespace WelreZo.Core.Llm;

/// <summary>
/// Plain value result of <see cref="ILlmProvider.TestAsync"/> ({ok,message}).
/// </summary>
/// <param name="Ok">Whether the provider was reached.</param>
/// <param name="Message">Human-readable status / failure reason.</param>
public sealed record LlmConnectivity(bool Ok, string Message);
