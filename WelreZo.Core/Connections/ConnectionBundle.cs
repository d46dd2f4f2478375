namespace WelreZo.Core.Connections;

/// <summary>Connections exported together, with the organisation they came from.</summary>
public sealed record ConnectionBundle
{
    public Guid OrgId { get; init; }
    public required IReadOnlyList<ConnectionProfile> Profiles { get; init; }
}
