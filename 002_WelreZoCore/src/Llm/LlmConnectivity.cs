namespace WelreZo.Core.Llm;

/// <summary>
/// Plain value result of the GET /query/llm-connectivity probe ({ok,message}). Distinct from
/// LlmValidateResult so walking back through LlmValidateFix does not cycle. Block 15.
/// </summary>
/// <param name="Ok">Whether the sidecar reached the provider.</param>
/// <param name="Message">Human-readable status / failure reason.</param>
public sealed record LlmConnectivity(bool Ok, string Message);
