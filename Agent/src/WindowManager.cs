using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Manages window discovery and positioning for the streamed game client.
/// Uses Win32 APIs to find the game window, retrieve its client area,
/// center it on the primary monitor, and optionally keep it always-on-top.
/// </summary>
public sealed class WindowManager
{
    private readonly ILogger<WindowManager> _logger;
    /// <summary>
    /// Static, so the 10 s log throttle is shared by every WindowManager in the process, not kept
    /// per instance.
    /// </summary>
    private static DateTime _lastInstanceLogTime = DateTime.MinValue;
    private const int LogThrottleMs = 10_000;

    public WindowManager(ILogger<WindowManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Find the game window by process name and return its position/size.
    /// </summary>
    public GameWindowInfo? GetWindowInfo(string processName)
    {
        // When several processes share the name, this takes whichever the OS lists first. Use
        // GetAllInstances or GetWindowInfoByPid to target a specific one.
        var procs = Process.GetProcessesByName(processName);
        foreach (var other in procs.Skip(1))
            other.Dispose();
        using var proc = procs.FirstOrDefault();
        if (proc is null)
        {
            _logger.LogTrace("Process '{Name}' not found", processName);
            return null;
        }

        var hwnd = proc.MainWindowHandle;
        // MainWindowHandle is zero when the process has no main window, for example while it is
        // still starting up or is hidden.
        if (hwnd == IntPtr.Zero)
        {
            // Fallback: find any visible top-level window owned by this process.
            hwnd = FindVisibleWindowForProcess(proc);
        }
        if (hwnd == IntPtr.Zero)
        {
            _logger.LogWarning("Process '{Name}' (PID {Pid}) has no visible window", processName, proc.Id);
            return null;
        }

        // Restored first: a minimized window has no client area to measure.
        if (NativeInterop.IsIconic(hwnd))
            NativeInterop.ShowWindow(hwnd, NativeInterop.SW_RESTORE);

        if (!NativeInterop.GetClientRect(hwnd, out var clientRect))
            return null;

        var clientOrigin = new NativeInterop.POINT { X = 0, Y = 0 };
        NativeInterop.ClientToScreen(hwnd, ref clientOrigin);
        // GetClientRect always reports Left and Top as 0, so Right and Bottom are the client width
        // and height. Mapping client (0,0) to the screen gives the origin. For a 1280x720 client
        // at screen (320,180), this builds Rectangle(320,180,1280,720).
        var bounds = new Rectangle(clientOrigin.X, clientOrigin.Y, clientRect.Right, clientRect.Bottom);

        return new GameWindowInfo(hwnd, bounds);
    }

    /// <summary>
    /// Find every running game process by name and capture its process identity
    /// and client-area rectangle at the moment of the call. Returns an empty list
    /// if no process matches.
    /// </summary>
    public List<GameInstanceInfo> GetAllInstances(string processName, string? expectedExePath = null)
    {
        var instances = new List<GameInstanceInfo>();

        foreach (var proc in Process.GetProcessesByName(processName))
        {
            var hwnd = proc.MainWindowHandle;
            if (hwnd == IntPtr.Zero)
                hwnd = FindVisibleWindowForProcess(proc);
            if (hwnd == IntPtr.Zero)
                continue;

            // Validate TALLAREL process: check executable path AND window title.
            // Read title first; validation uses it.
            var titleSb = new StringBuilder(256);
            // GetWindowText counts the terminating null within the buffer size, so titles longer
            // than 255 characters are truncated.
            NativeInterop.GetWindowText(hwnd, titleSb, titleSb.Capacity);
            var rawTitle = titleSb.ToString();
            // Path and title validation runs only when an expected path is given. Otherwise every
            // process with this name and a window is listed.
            if (!string.IsNullOrEmpty(expectedExePath))
            {
                if (!GameValidator.IsTallarelProcess(proc, expectedExePath, rawTitle))
                {
                    _logger.LogDebug("Skipping PID {Pid} — failed TALLAREL validation (path or title mismatch)", proc.Id);
                    continue;
                }
            }

            // Use the actual window title, stripping the common title prefix.
            var title = rawTitle.StartsWith(GameValidator.TallarelTitlePrefix,
                StringComparison.OrdinalIgnoreCase)
                ? rawTitle[GameValidator.TallarelTitlePrefix.Length..].TrimStart(" -".ToCharArray())
                : rawTitle;

            // A window whose client rect cannot be read is left out of the list rather than
            // reported with empty bounds.
            if (!NativeInterop.GetClientRect(hwnd, out var clientRect))
                continue;
            var clientOrigin = new NativeInterop.POINT { X = 0, Y = 0 };
            NativeInterop.ClientToScreen(hwnd, ref clientOrigin);
            var bounds = new Rectangle(clientOrigin.X, clientOrigin.Y, clientRect.Right, clientRect.Bottom);

            // The bounds are a snapshot and go stale as soon as the window moves or resizes.
            instances.Add(new GameInstanceInfo(proc.Id, title, hwnd, bounds));
        }

        return instances;
    }

    /// <summary>
    /// Get window info for a specific process by PID (user-selected instance).
    /// </summary>
    public GameWindowInfo? GetWindowInfoByPid(int pid)
    {
        // GetProcessById throws when no process has this PID, and reading the handle can throw if
        // the process has exited. Every failure returns null.
        try
        {
            using var proc = Process.GetProcessById(pid);
            var hwnd = proc.MainWindowHandle;
            if (hwnd == IntPtr.Zero)
                hwnd = FindVisibleWindowForProcess(proc);
            if (hwnd == IntPtr.Zero)
                return null;

            if (!NativeInterop.GetClientRect(hwnd, out var clientRect))
                return null;
            var clientOrigin = new NativeInterop.POINT { X = 0, Y = 0 };
            NativeInterop.ClientToScreen(hwnd, ref clientOrigin);
            var bounds = new Rectangle(clientOrigin.X, clientOrigin.Y, clientRect.Right, clientRect.Bottom);

            // Throttle debug log to once per 10 s to reduce noise.
            var now = DateTime.UtcNow;
            // The first call compares against DateTime.MinValue, so it always logs.
            if ((now - _lastInstanceLogTime).TotalMilliseconds >= LogThrottleMs)
            {
                _logger.LogDebug("Selected instance PID {Pid}: hwnd=0x{Hwnd:X} client={Bounds}", pid, hwnd, bounds);
                _lastInstanceLogTime = now;
            }

            return new GameWindowInfo(hwnd, bounds);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Moves the window so its interior (client) area is centered on the
    /// primary monitor, accounting for window borders/title bar, without
    /// resizing it. Also sets the window always-on-top.
    /// </summary>
    public GameWindowInfo? CenterWindow(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return null;

        // Falls back to 1920x1080 at (0,0) when no primary screen is reported.
        var screenBounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);

        // Read the full window rect and the client rect
        // Use GetClientRect for proper parent-relative client coordinates (0,0 origin)
        var fullRect = new NativeInterop.RECT();
        if (!NativeInterop.GetWindowRect(hwnd, out fullRect))
            return null;
        var clientRect = new NativeInterop.RECT();
        if (!NativeInterop.GetClientRect(hwnd, out clientRect))
            return null;

        int totalWidth = fullRect.Right - fullRect.Left;
        int totalHeight = fullRect.Bottom - fullRect.Top;
        int clientW = clientRect.Right;   // GetClientRect returns (0,0,width,height)
        int clientH = clientRect.Bottom;

        // Border thickness (decorations outside the client area)
        int borderW = totalWidth - clientW;
        int borderH = totalHeight - clientH;

        // Position so the client area is centered on the screen
        int x = screenBounds.X + (screenBounds.Width - clientW) / 2 - (borderW / 2);
        // The sides and the bottom share the side border's thickness; the title bar adds the rest
        // of borderH at the top. Example: on a 1920x1080 screen, a window of 1296x759 with a
        // 1280x720 client gives borders of 16 and 39, so 8 at each side and the bottom and 31 at
        // the top. That yields x = 320 - 8 = 312 and y = 180 - 31 = 149. Integer division rounds
        // down.
        int y = screenBounds.Y + (screenBounds.Height - clientH) / 2 - (borderH - borderW / 2);

        // Set always-on-top and move to center
        NativeInterop.SetWindowPos(
            hwnd,
            NativeInterop.HWND_TOPMOST,
            x,
            y,
            0, 0, // width/height ignored when SWP_NOSIZE is set
            NativeInterop.SWP_NOSIZE);

        // Return updated bounds after repositioning (re-read client rect and origin)
        var clientOrigin = new NativeInterop.POINT { X = 0, Y = 0 };
        // Bounds are re-read because x and y place the outer window, not the client area.
        NativeInterop.ClientToScreen(hwnd, ref clientOrigin);
        NativeInterop.GetClientRect(hwnd, out var cr);
        var bounds = new Rectangle(clientOrigin.X, clientOrigin.Y, cr.Right, cr.Bottom);

        _logger.LogInformation("Centered window hwnd=0x{Hwnd:X} → ({X},{Y})", hwnd, x, y);
        return new GameWindowInfo(hwnd, bounds);
    }

    /// <summary>
    /// Bring the window to the foreground and ensure it's visible.
    /// </summary>
    public void BringToForeground(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return;

        if (NativeInterop.IsIconic(hwnd))
            NativeInterop.ShowWindow(hwnd, NativeInterop.SW_RESTORE);

        NativeInterop.BringWindowToTop(hwnd);
        // Windows may refuse a foreground change requested by a process that is not in the
        // foreground. The topmost call below still runs either way.
        NativeInterop.SetForegroundWindow(hwnd);

        // Also assert always-on-top
        NativeInterop.SetWindowPos(
            hwnd,
            NativeInterop.HWND_TOPMOST,
            0, 0, 0, 0,
            NativeInterop.SWP_NOSIZE | NativeInterop.SWP_NOMOVE | NativeInterop.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Returns true if the window is currently always-on-top.
    /// </summary>
    public bool IsTopmost(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        int exStyle = NativeInterop.GetWindowLong(hwnd, NativeInterop.GWL_EXSTYLE);
        return (exStyle & NativeInterop.WS_EX_TOPMOST) != 0;
    }

    /// <summary>
    /// The first pass checks only the first listed thread, and the second pass checks every thread,
    /// that one included. Returns the first visible window found, or zero if none is visible.
    /// </summary>
    private nint FindVisibleWindowForProcess(Process proc)
    {
        nint result = IntPtr.Zero;
        EnumThreadWindows(
            proc.Threads[0].Id,
            (hWnd, _) =>
            {
                if (IsWindowVisible(hWnd))
                {
                    result = hWnd;
                    // Returning false ends the enumeration. EnumThreadWindows then returns false,
                    // and that result is ignored here.
                    return false; // stop enumerating
                }
                return true;
            },
            lParam: IntPtr.Zero);

        if (result == IntPtr.Zero)
        {
            foreach (var th in proc.Threads)
            {
                EnumThreadWindows(
                    ((ProcessThread)th).Id,
                    (hWnd, _) =>
                    {
                        if (IsWindowVisible(hWnd))
                        {
                            result = hWnd;
                            return false;
                        }
                        return true;
                    },
                    lParam: IntPtr.Zero);
                if (result != IntPtr.Zero)
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Must match the signature of the Win32 thread-window callback. The delegate only needs to
    /// live for the synchronous EnumThreadWindows call.
    /// </summary>
    delegate bool EnumThreadDelegate(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, nint lParam);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint hWnd);
}
