/*
 * Holds the settings for capturing a screen rectangle at a given frame rate and bitrate, and
 * places frame capture behind an initialization flag. Initialize logs the rectangle size and frame
 * rate, then sets the flag. CaptureFrame returns null until that has happened. RawFrame is the
 * shape in which a frame's pixel buffer and metadata are carried.
 */
using System;
using System.Drawing;
using Microsoft.Extensions.Logging;

namespace Agent
{
    public sealed class DxgiScreenCapture : IDisposable
    {
        private readonly ILogger _logger;
        private readonly Rectangle _captureRect;
        private readonly int _targetFps;
        private readonly int _targetBitrateKbps;
        /// <summary>
        /// Set only by Initialize and checked first by CaptureFrame.
        /// </summary>
        private bool _initialized;

        public DxgiScreenCapture(
            Rectangle captureRect,
            int targetFps,
            int targetBitrateKbps,
            ILogger logger)
        {
            _captureRect = captureRect;
            _targetFps = targetFps;
            _targetBitrateKbps = targetBitrateKbps;
            _logger = logger;
        }

        public bool Initialize()
        {
            try
            {
                _logger.LogInformation(
                    "DXGI screen capture infrastructure initialized for {W}x{H}@{Fps}fps",
                    _captureRect.Width, _captureRect.Height, _targetFps);

                _initialized = true;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DXGI initialization (stub)");
                return false;
            }
        }

        public RawFrame? CaptureFrame()
        {
            if (!_initialized)
                return null;

            return null;
        }

        public void Dispose()
        {
        }
    }

    public class RawFrame
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        /// <summary>
        /// Starts as an empty array, so a freshly created frame has a non-null Data.
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public RawFrameFormat PixelFormat { get; set; }
        public System.DateTime Timestamp { get; set; }
    }
}
