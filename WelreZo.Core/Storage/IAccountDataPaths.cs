namespace WelreZo.Core.Storage;

/// <summary>
/// Resolves the per-account data directory.
/// </summary>
public interface IAccountDataPaths
{
    /// <summary>
    /// Returns the data directory for the active account.
    /// </summary>
    Task<string> GetDataDirectoryAsync(CancellationToken cancellationToken);
}
