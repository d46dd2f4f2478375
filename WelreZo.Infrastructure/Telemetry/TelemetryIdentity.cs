namespace WelreZo.Infrastructure.Telemetry;

/// <summary>Identity stamps applied to telemetry events.</summary>
/// <param name="InstallId">Per-installation identifier.</param>
/// <param name="ClientVersion">Version of the running WelreZo build.</param>
public sealed record TelemetryIdentity(string InstallId, string ClientVersion);
