/*
 * Polls a published version string and compares it with the running executable's file version.
 * When the remote version is newer, it raises UpdateAvailable with the remote string. Start
 * launches an hourly loop and CheckNowAsync serves on-demand checks; both take a one-slot
 * semaphore, so they never run CheckAsync at the same time. After the first notification the loop
 * is cancelled, and later checks only set the availability flag and log.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed class UpdateChecker : IDisposable
{
    /// <summary>
    /// One static client is shared by every instance, and its requests time out after 10 seconds.
    /// </summary>
    private static readonly HttpClient _http = CreateHttpClient();

    private static HttpClient CreateHttpClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { { "User-Agent", "TALLARELAgent/1.0" } }
    };

    private readonly ILogger<UpdateChecker> _logger;

    private const string VersionUrl = "https://updates-cdn.example/launcher-version.txt";
    private const int CheckIntervalSeconds = 3600;

    private readonly string _currentVersion;
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private CancellationTokenSource _cts;
    private bool _updateAlreadyNotified;
    private bool _hasUpdateAvailable;

    public event Action<string> UpdateAvailable;

    public UpdateChecker(ILogger<UpdateChecker> logger)
    {
        _logger = logger;
        var exePath = Environment.ProcessPath ?? "";
        // A missing executable path or file version falls back to "0.0.0", so any valid published
        // version counts as newer.
        _currentVersion = File.Exists(exePath)
            ? FileVersionInfo.GetVersionInfo(exePath).FileVersion?.Trim() ?? "0.0.0"
            : "0.0.0";
        _logger.LogInformation("UpdateChecker initialized — current version: {Version}", _currentVersion);
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The loop task is discarded; Stop ends it through this token.
        _ = RunAsync(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    /// <summary>
    /// Runs outside the semaphore, and only faults are logged, through the continuation.
    /// </summary>
    public void CheckNow() => _ = CheckAsync(CancellationToken.None).ContinueWith(
        t => _logger.LogWarning(t.Exception, "Update check failed"), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// Chequeo bajo petición del usuario (botón "Update Client"):
    /// devuelve true si la versión publicada es más nueva que la local. Reentrante-safe.
    /// </summary>
    public async Task<bool> CheckNowAsync()
    {
        await _checkLock.WaitAsync();
        try
        {
            // Reset so the result reflects this check. It still returns true after an earlier
            // notification, because CheckAsync sets the flag whenever the remote version is newer.
            _hasUpdateAvailable = false;
            await CheckAsync(CancellationToken.None);
            return _hasUpdateAvailable;
        }
        finally
        {
            _checkLock.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // PeriodicTimer's first tick comes after a full interval, so the first timed check runs
        // 3600 seconds after Start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(CheckIntervalSeconds));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            await _checkLock.WaitAsync(ct);
            try
            {
                await CheckAsync(ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Update check failed");
            }
            finally
            {
                _checkLock.Release();
            }
        }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        var raw = (await _http.GetStringAsync(VersionUrl, ct)).Trim();

        if (!System.Version.TryParse(raw, out var remote))
        {
            _logger.LogWarning("Invalid version format from update server: {Raw}", raw);
            return;
        }

        // An unparsable local version ends the check without logging.
        if (!System.Version.TryParse(_currentVersion, out var local)) return;

        // System.Version compares fields numerically: remote 1.2.10 beats local 1.2.9, and a
        // shorter string such as 1.2 ranks below 1.2.0.
        if (remote > local)
        {
            _logger.LogInformation("New version available: local={Current} remote={Remote} — updating",
                _currentVersion, raw);
            _hasUpdateAvailable = true;

            if (!_updateAlreadyNotified)
            {
                _updateAlreadyNotified = true;
                UpdateAvailable?.Invoke(raw);
                // Cancels the periodic loop, so no further timed checks run after the event.
                Stop();
            }
        }
        else if (remote < local)
        {
            _logger.LogInformation("Local version is newer than remote: local={Current} remote={Remote}",
                _currentVersion, raw);
        }
    }

    public void Dispose() => _cts?.Dispose();
}
