// What Polyfill lacks of the newer .NET calls the net48 programs make (see ../shared/DESIGN.md).
using System.Diagnostics;

namespace System.Windows.Forms
{
    enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    static class ApplicationCompat
    {
        // .NET Framework takes the DPI mode from the DpiAwareness key of the program's config file
        // (the agent's is in Agent/App.config); the call only reports it as taken.
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;
        }
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited, one at a time, as in newer .NET.</summary>
    sealed class PeriodicTimer : IDisposable
    {
        readonly TimeSpan _period;
        readonly CancellationTokenSource _disposed = new();
        DateTime _next;

        public PeriodicTimer(TimeSpan period) { _period = period; _next = DateTime.UtcNow + period; }

        public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed.IsCancellationRequested) return false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            var delay = _next - DateTime.UtcNow;
            try { if (delay > TimeSpan.Zero) await Task.Delay(delay, linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_disposed.IsCancellationRequested) { return false; }
            _next = DateTime.UtcNow + _period;
            return true;
        }

        public void Dispose() => _disposed.Cancel();
    }
}

// In the global namespace, so the extension is in scope wherever Process is used.
static class ProcessCompat
{
    public static bool WaitForExit(this Process process, TimeSpan timeout) =>
        process.WaitForExit((int)Math.Min(timeout.TotalMilliseconds, int.MaxValue));
}
