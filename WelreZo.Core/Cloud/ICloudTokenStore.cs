namespace WelreZo.Core.Cloud;

/// <summary>
/// Persists the cloud session state across process restarts.
/// </summary>
public interface ICloudTokenStore
{
    /// <summary>
    /// Backs the session so it survives process restarts. ClearAsync removes the saved state.
    /// </summary>
    Task<CloudSessionState> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(CloudSessionState state, CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
