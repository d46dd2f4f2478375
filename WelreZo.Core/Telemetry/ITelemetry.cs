namespace WelreZo.Core.Telemetry;

/// <summary>
/// App-wide telemetry surface.
/// </summary>
public interface ITelemetry
{
    /// <summary>Returns <c>true</c> if telemetry is enabled.</summary>
    bool Enabled { get; }

    /// <summary>Turns telemetry on or off.</summary>
    void SetEnabled(bool enabled);

    /// <summary>Records a one-shot event.</summary>
    void Track(string eventName);
}
