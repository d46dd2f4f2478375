/*
 * Remembers OAuth states per provider with a ten-minute expiry, in a thread-safe dictionary keyed
 * by provider and state.
 */
using System.Collections.Concurrent;

namespace WelreZo.Api.Security;

/// <summary>OAuth states started here: each usable once, for its provider, for a few minutes.</summary>
public sealed class OAuthPendingStateStore
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new(StringComparer.Ordinal);

    public void Set(string provider, string state) =>
        _pending[Key(provider, state)] = DateTimeOffset.UtcNow + Lifetime;

    /// <summary>
    /// The entry is removed before its expiry is checked, so a state works at most once and an
    /// expired one is discarded as well.
    /// </summary>
    public bool TryConsume(string provider, string state) =>
        _pending.TryRemove(Key(provider, state), out var expires) && expires > DateTimeOffset.UtcNow;

    private static string Key(string provider, string state) => provider + "\n" + state;
}
