namespace WelreZo.Core.Cloud;

/// <summary>
/// Reachability check for the cloud relay.
/// </summary>
public interface ICloudReachability
{
    /// <summary>Returns <c>true</c> if the cloud relay is reachable.</summary>
    Task<bool> PingAsync(CancellationToken cancellationToken);
}
