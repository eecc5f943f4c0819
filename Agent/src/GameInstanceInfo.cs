using System;
using System.Drawing;

namespace Agent;

/// <summary>
/// Snapshot of a detected game instance containing its process identity,
/// title, native window handle, and client-area rectangle.
/// </summary>
public record GameInstanceInfo(int Pid, string Title, nint Hwnd, Rectangle ClientBounds);
