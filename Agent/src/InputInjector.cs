using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static Agent.NativeInterop;

namespace Agent;

/// <summary>
/// Turns the remote app's input messages into Windows input. Positions are 0..1 fractions of the
/// game window's client area, or of the primary screen when no window is known. With
/// ForceSendInput the events are posted to the game window's message queue, otherwise they are
/// sent as system input (SendInput).
/// </summary>
public sealed class InputInjector
{
    private const int CharPauseMs = 15;

    // Key names of the app's "k" messages (see Models.KeyboardEvent); letters, digits and F1..F12 are mapped in SendKeyEvent.
    private static readonly Dictionary<string, ushort> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = 0x20, ["Return"] = 0x0D, ["Escape"] = 0x1B, ["BackSpace"] = 0x08, ["Tab"] = 0x09,
        ["Shift_L"] = 0x10, ["Shift_R"] = 0x10, ["Control_L"] = 0x11, ["Control_R"] = 0x11,
        ["Alt_L"] = 0x12, ["Alt_R"] = 0x12, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27,
        ["Down"] = 0x28, ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23, ["Prior"] = 0x21, ["Next"] = 0x22,
    };

    private readonly ILogger<InputInjector> _logger;
    private readonly AgentConfiguration _config;
    private GameWindowInfo? _window;

    public InputInjector(ILogger<InputInjector> logger, AgentConfiguration config, GameWindowInfo? window)
    {
        _logger = logger;
        _config = config;
        _window = window;
    }

    /// <summary>Called when the game window moved, resized or another instance was selected.</summary>
    public void UpdateGameWindow(GameWindowInfo window) => _window = window;

    /// <summary>Button event at the point; the cursor is not moved there first.</summary>
    public Task SendMouseClickAsync(float nx, float ny, int buttons, int down)
    {
        Button(nx, ny, buttons, down != 0, moveCursor: false);
        return Task.CompletedTask;
    }

    public Task SendPhysicalMouseClickDirectAsync(float nx, float ny, int buttons, int down)
    {
        Button(nx, ny, buttons, down != 0, moveCursor: true);
        return Task.CompletedTask;
    }

    public async Task SendPhysicalMouseHoldClickAsync(float nx, float ny, int buttons, int holdMs)
    {
        Button(nx, ny, buttons, true, moveCursor: true);
        await Task.Delay(holdMs);
        Button(nx, ny, buttons, false, moveCursor: true);
    }

    public void SendMouseMove(float nx, float ny)
    {
        var (x, y) = ToScreen(nx, ny);
        if (Target() is nint hwnd)
            PostMessage(hwnd, WM_MOUSEMOVE, 0, ClientLParam(x, y));
        else
            Send(Mouse(x, y, MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE));
    }

    public void SendKeyEvent(string key, int down)
    {
        ushort vk = key.Length == 1 && char.IsLetterOrDigit(key[0]) && key[0] < 0x80
            ? char.ToUpperInvariant(key[0])
            : NamedKeys.TryGetValue(key, out var named) ? named
            : key.Length > 1 && key[0] == 'F' && int.TryParse(key.Substring(1), out var f) && f is >= 1 and <= 12 ? (ushort)(0x6F + f)
            : (ushort)0;
        if (vk == 0)
        {
            _logger.LogDebug("Unknown key name '{Key}' ignored", key);
            return;
        }
        if (Target() is nint hwnd)
            // lParam: repeat count 1; a key-up also sets the previous-state and transition bits.
            PostMessage(hwnd, down != 0 ? WM_KEYDOWN : WM_KEYUP, vk, down != 0 ? 1 : unchecked((int)0xC0000001));
        else
            Send(Key(vk, '\0', down != 0 ? 0 : KEYEVENTF_KEYUP));
    }

    /// <summary>Types the whole text as Unicode input in one go.</summary>
    public Task SendTextAsync(string text)
    {
        if (Target() is nint hwnd)
            foreach (var c in text) PostMessage(hwnd, WM_CHAR, c, 1);
        else
            Send(text.SelectMany(c => new[] { Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) }).ToArray());
        return Task.CompletedTask;
    }

    /// <summary>Types one character at a time with a short pause, for games that drop fast input.</summary>
    public async Task SendCharByCharAsync(string text)
    {
        foreach (var c in text)
        {
            await SendTextAsync(c.ToString());
            await Task.Delay(CharPauseMs);
        }
    }

    private void Button(float nx, float ny, int buttons, bool down, bool moveCursor)
    {
        var (x, y) = ToScreen(nx, ny);
        var hwnd = Target();
        if (moveCursor)
            SetCursorPos(x, y);
        // Bit 0 is the left (primary) button, bit 1 the right (secondary) one.
        foreach (var (bit, msgDown, msgUp, flagDown, flagUp) in new[]
        {
            (1, WM_LBUTTONDOWN, WM_LBUTTONUP, MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP),
            (2, WM_RBUTTONDOWN, WM_RBUTTONUP, MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP),
        })
        {
            if ((buttons & bit) == 0) continue;
            if (hwnd is not null)
                PostMessage(hwnd.Value, down ? msgDown : msgUp, down ? bit : 0, ClientLParam(x, y));
            else if (moveCursor)
                Send(Mouse(0, 0, down ? flagDown : flagUp));
            else
                Send(Mouse(x, y, MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | (down ? flagDown : flagUp)));
        }
    }

    /// <summary>
    /// The fraction's pixel in the game window's client area (or the primary screen), kept on the
    /// area's last pixel when the fraction is 1.
    /// </summary>
    private (int X, int Y) ToScreen(float nx, float ny)
    {
        var area = _window?.ClientBounds ?? new Rectangle(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
        int Scale(float f, int size) => Math.Min((int)(Math.Clamp(f, 0f, 1f) * size), Math.Max(size - 1, 0));
        return (area.X + Scale(nx, area.Width), area.Y + Scale(ny, area.Height));
    }

    /// <summary>
    /// The window to post to when ForceSendInput is set; null means system input. Without a known
    /// window input always goes through SendInput. ForceToFocus brings the window forward first.
    /// </summary>
    private nint? Target()
    {
        nint hwnd = _window?.Hwnd ?? IntPtr.Zero;
        if (hwnd != 0 && _config.ForceToFocus && GetForegroundWindow() != hwnd)
            SetForegroundWindow(hwnd);
        return hwnd != 0 && _config.ForceSendInput ? hwnd : null;
    }

    // Window messages carry client coordinates, 16 bits each.
    private nint ClientLParam(int x, int y)
    {
        var area = _window?.ClientBounds ?? Rectangle.Empty;
        return ((y - area.Y) & 0xFFFF) << 16 | ((x - area.X) & 0xFFFF);
    }

    private static INPUT Mouse(int x, int y, uint flags)
    {
        // Absolute positions are 0..65535 across the primary screen.
        int w = GetSystemMetrics(SM_CXSCREEN), h = GetSystemMetrics(SM_CYSCREEN);
        var mi = new MOUSEINPUT { dwFlags = flags };
        if ((flags & MOUSEEVENTF_ABSOLUTE) != 0)
        {
            mi.dx = (int)Math.Round(x * 65535.0 / Math.Max(w - 1, 1));
            mi.dy = (int)Math.Round(y * 65535.0 / Math.Max(h - 1, 1));
        }
        return new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = mi } };
    }

    private static INPUT Key(ushort vk, char c, uint flags) =>
        new() { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = c, dwFlags = flags } } };

    private void Send(params INPUT[] inputs)
    {
        if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            _logger.LogWarning("SendInput blocked ({Count} events)", inputs.Length);
    }
}
