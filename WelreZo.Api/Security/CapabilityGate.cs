using WelreZo.Core.Cloud;

namespace WelreZo.Api.Security;

/// <summary>
/// Decides capabilities from the stored cloud session: with no session, or a session without a
/// capability list, nothing is restricted; otherwise only the listed capabilities are granted.
/// </summary>
public sealed class CapabilityGate(ICloudTokenStore tokens)
{
    public async Task<bool> HasAsync(string capability, CancellationToken ct)
    {
        var capabilities = (await tokens.LoadAsync(ct))?.Capabilities;
        return capabilities is null || capabilities.Contains(capability, StringComparer.Ordinal);
    }
}

public static class CapabilityEndpointExtensions
{
    /// <summary>Answers 403 with <paramref name="deniedMessage"/> when the gate refuses the capability.</summary>
    public static TBuilder RequireCapability<TBuilder>(this TBuilder builder, string capability, string deniedMessage)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var gate = context.HttpContext.RequestServices.GetRequiredService<CapabilityGate>();
            return await gate.HasAsync(capability, context.HttpContext.RequestAborted)
                ? await next(context)
                : ApiResults.Fail(StatusCodes.Status403Forbidden, deniedMessage);
        });
}
