using System.Drawing;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Game window handle and its client area bounds.
/// </summary>
public record GameWindowInfo(IntPtr Hwnd, Rectangle ClientBounds);
