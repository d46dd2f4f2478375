namespace WelreZo.Core.Connections;

/// <summary>
/// Computes metadata about an incoming connection profile without mutating any store.
/// </summary>
public interface IConnectionImportInspector
{
    /// <summary>
    /// Inspect computes metadata only and must leave every store unchanged.
    /// </summary>
    ImportInspection Inspect(ConnectionProfile profile);
}
