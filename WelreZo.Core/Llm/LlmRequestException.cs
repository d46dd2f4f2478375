using System.Net;

namespace WelreZo.Core.Llm;

/// Thrown when an LLM call fails for a reason worth telling the person about —
/// for example the provider returned a non-success status (401, 404, 429, 5xx).
/// Carries the HTTP status when there was one, so a caller can tell "bad API
/// key" apart from "network down".
public sealed class LlmRequestException : Exception
{
    public LlmRequestException(string message) : base(message) { }

    /// <summary>
    /// Use this overload whenever the provider answered, so IsTransient can judge the status.
    /// </summary>
    public LlmRequestException(string message, HttpStatusCode statusCode)
        : base(message) { StatusCode = statusCode; }

    /// <summary>
    /// Null when the single-argument constructor was used, meaning no HTTP response was received.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// True when retrying the identical request may plausibly succeed — a rate
    /// limit or a transient provider/gateway failure. A 400 (our request was
    /// malformed) or a 401/403 (credentials) won't fix themselves.
    public bool IsTransient => StatusCode is HttpStatusCode.TooManyRequests
        or HttpStatusCode.InternalServerError
        or HttpStatusCode.BadGateway
        or HttpStatusCode.ServiceUnavailable
        or HttpStatusCode.GatewayTimeout;
}
