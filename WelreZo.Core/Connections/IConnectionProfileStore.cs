/*
 * Declares async storage of connection profiles by id: list all, find one or null, save, and
 * delete.
 */
namespace WelreZo.Core.Connections;

public interface IConnectionProfileStore
{
    Task<IReadOnlyList<ConnectionProfile>> GetAllAsync(CancellationToken ct = default);
    Task<ConnectionProfile?> FindAsync(string id, CancellationToken ct = default);
    Task SaveAsync(ConnectionProfile profile, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
