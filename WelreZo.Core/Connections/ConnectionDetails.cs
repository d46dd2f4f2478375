namespace WelreZo.Core.Connections;

/// <summary>
/// A structured view of a connection string's components. Carries no password, only whether
/// one is set.
/// </summary>
public sealed record ConnectionDetails
{
    public string? Host { get; init; }

    /// <summary>Kept as text.</summary>
    public string? Port { get; init; }

    public string? Database { get; init; }
    public string? User { get; init; }
    /// <summary>
    /// Reports only whether a password is present; the password value itself is never held here.
    /// </summary>
    public bool HasPassword { get; init; }
    public bool IntegratedSecurity { get; init; }
}
