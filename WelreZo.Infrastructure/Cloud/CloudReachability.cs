using WelreZo.Core.Cloud;

namespace WelreZo.Infrastructure.Cloud;

/// <summary>Asks the relay's ping endpoint whether it answers.</summary>
public sealed class CloudReachability : ICloudReachability
{
    /// <summary>A relay that has not answered by then counts as unreachable.</summary>
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;

    public CloudReachability(HttpClient http) => _http = http;

    /// <summary>False, never a throw, when the relay does not answer; only the caller's own cancellation throws.</summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(PingTimeout);
            using var response = await _http.GetAsync("v1/ping", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
