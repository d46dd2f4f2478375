using CloudRelay;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace WelreZo.Tests.Cloud;

/// <summary>
/// The stand-in relay started inside the test run on a free loopback port. A subclass passes extra arguments to
/// override the relay's settings, e.g. <c>--Relay:TrialQuota=1</c>.
/// </summary>
public class RelayFixture : IAsyncLifetime
{
    private readonly string[] _extraArgs;
    private WebApplication? _app;

    public RelayFixture() : this([])
    {
    }

    protected RelayFixture(params string[] extraArgs) => _extraArgs = extraArgs;

    /// <summary>The relay's address, to use as an HttpClient base address or as Cloud:BaseUrl.</summary>
    public Uri BaseUrl { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = RelayApp.Create(["--Relay:Url=http://127.0.0.1:0", .. _extraArgs]);
        await _app.StartAsync();
        BaseUrl = new Uri(_app.Urls.First());
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

/// <summary>A relay whose trial allows a single model call.</summary>
public sealed class TinyQuotaRelay() : RelayFixture("--Relay:TrialQuota=1");
