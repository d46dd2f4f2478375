namespace WelreZo.Api;

/// <summary>The one JSON envelope every endpoint answers with, for success and failure alike.</summary>
public sealed record ApiResponse<T>(bool Success, T? Data, string? Error = null, object? Details = null)
{
    public static ApiResponse<T> Ok(T data) => new(true, data);

    public static ApiResponse<T> Fail(string error, object? details = null) => new(false, default, error, details);
}

/// <summary>Endpoint results wrapped in <see cref="ApiResponse{T}"/>.</summary>
public static class ApiResults
{
    public static IResult Ok<T>(T value) => Results.Json(ApiResponse<T>.Ok(value));

    /// <summary>A failure with its HTTP status, message and optional details object.</summary>
    public static IResult Fail(int status, string message, object? details = null) =>
        Results.Json(ApiResponse<object>.Fail(message, details), statusCode: status);
}

/// <summary>What the health endpoint reports.</summary>
public sealed record HealthInfo(string Status, string Version, DateTimeOffset Time);
