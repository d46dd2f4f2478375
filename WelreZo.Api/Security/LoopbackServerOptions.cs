namespace WelreZo.Api.Security;

/// <summary>The program's own loopback address: Kestrel listens there and OAuth callbacks come back to it.</summary>
public sealed class LoopbackServerOptions
{
    public required string BaseUrl { get; init; }
}
