/*
 * Immutable records carrying a reachability flag, and an authorize URL with an opened flag.
 */
namespace WelreZo.Api.Endpoints;

public sealed record CloudStatusInfo(bool Reachable);

public sealed record OAuthStartResult(string AuthorizeUrl, bool Opened);
