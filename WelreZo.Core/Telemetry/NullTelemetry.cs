namespace WelreZo.Core.Telemetry;

/// <summary>
/// No-op telemetry implementation.
/// Enabled always returns false; Track/SetEnabled are discarded silently.
/// </summary>
public sealed class NullTelemetry : ITelemetry
{
    /// <summary>Always false — no events are ever stored.</summary>
    public bool Enabled => false;

    /// <summary>Intentional no-op: NullTelemetry discards enabled state silently.</summary>
    public void SetEnabled(bool enabled) { /* intentional no-op */ }

    /// <summary>Intentional no-op: NullTelemetry discards events silently.</summary>
    public void Track(string eventName) { /* intentional no-op */ }
}
