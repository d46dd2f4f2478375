/*
 * Sends fire-and-forget telemetry events over HTTP when the user has opted in, and keeps the
 * opt-in flag as JSON under the roaming application data folder. The constructor reads that flag
 * once. SetEnabled updates the in-memory flag first and then the file. Track checks the flag
 * before posting each event on a background task.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelreZo.Core.Telemetry;

namespace WelreZo.Infrastructure.Telemetry;

public sealed class HttpTelemetryClient : ITelemetry
{
    private readonly HttpClient _http;
    private readonly TelemetryIdentity _identity;
    private readonly ILogger<HttpTelemetryClient> _logger;
    private readonly string _settingsPath;
    /// <summary>
    /// Volatile so that Track, which reads this flag without the lock, sees the latest SetEnabled
    /// value from any thread.
    /// </summary>
    private volatile bool _enabled;
    private readonly object _gate = new();

    public HttpTelemetryClient(HttpClient http, TelemetryIdentity identity, ILogger<HttpTelemetryClient> logger)
    {
        _http = http;
        _identity = identity;
        _logger = logger;
        _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreZo", "telemetry.json");
        _enabled = ReadEnabled();
    }

    public bool Enabled => _enabled;

    public void SetEnabled(bool enabled)
    {
        // The lock stops concurrent calls from interleaving the flag update and the file write, so
        // the file ends with the last value set.
        lock (_gate)
        {
            _enabled = enabled;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                File.WriteAllText(_settingsPath, JsonSerializer.Serialize(new Settings(enabled)));
            }
            catch
            {
                // Ayar kaydedilemezse yalnızca bellekteki değer geçerli kalır.
            }
        }
    }

    public void Track(string eventName)
    {
        if (!_enabled) return;

        // The post runs on a discarded task so Track returns at once. Every exception is caught
        // inside, so none goes unobserved, and each send is cancelled after five seconds.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _http.PostAsJsonAsync(
                    "v1/telemetry/events",
                    new EventPayload(_identity.InstallId, eventName, _identity.ClientVersion),
                    cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
            {
                _logger.LogTrace(ex, "Telemetri olayı gönderilemedi: {EventName}", eventName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Telemetri olayında beklenmeyen hata: {EventName}", eventName);
            }
        });
    }

    /// <summary>
    /// A missing, unreadable or null-deserialized file means disabled, so telemetry stays off until
    /// SetEnabled(true) is called.
    /// </summary>
    private bool ReadEnabled()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath))?.Enabled ?? false;
        }
        catch
        {
            // Bozuk ayar dosyası telemetriyi kapalı sayar.
        }
        return false;
    }

    private sealed record Settings(bool Enabled);

    private sealed record EventPayload(string InstallId, string EventName, string ClientVersion);
}
