using WelreZo.Core.Connections;

namespace WelreZo.Infrastructure.Connections;

/// <summary>
/// Tells what an imported connection points at, reading only its connection string; no store is touched. A string
/// the engine's driver cannot read is refused, since nothing could be shown or checked about it.
/// </summary>
public sealed class ConnectionImportInspector : IConnectionImportInspector
{
    private readonly IConnectionStringDescriber _describer;

    public ConnectionImportInspector(IConnectionStringDescriber describer)
    {
        _describer = describer;
    }

    public ImportInspection Inspect(ConnectionProfile profile)
    {
        var details = _describer.Describe(profile.Engine, profile.ConnectionString);
        if (details is null)
        {
            return new ImportInspection(false, "Bağlantı dizesi okunamadı; bu bağlantı içe aktarılamaz.", null);
        }

        return new ImportInspection(true, null, new ImportTarget(profile.Engine.ToString(), details.Host, details.Database));
    }
}
