namespace WelreZo.Core.Cloud;

/// <summary>
/// Accessor for the current cloud session: sign-up, sign-in, OAuth, sign-out and access tokens.
/// </summary>
public interface ICloudSession
{
    /// <summary>
    /// Sign-up and sign-in both yield a SessionInfo.
    /// </summary>
    Task<SessionInfo> RegisterAsync(string email, string password, CancellationToken cancellationToken);

    Task<SessionInfo> LoginAsync(string email, string password, CancellationToken cancellationToken);

    /// <summary>
    /// Starting OAuth returns start info. The same provider and redirectUri are passed again to
    /// CompleteOAuthAsync along with the code and state.
    /// </summary>
    Task<OAuthStartInfo> StartOAuthAsync(string provider, string redirectUri, CancellationToken cancellationToken);

    Task<SessionInfo> CompleteOAuthAsync(string provider, string code, string state, string redirectUri, CancellationToken cancellationToken);

    Task LogoutAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns session details; GetAccessTokenAsync is used for the bearer token.
    /// </summary>
    Task<SessionInfo> GetSessionAsync(CancellationToken cancellationToken);

    /// <summary>Returns the current access token.</summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);
}
