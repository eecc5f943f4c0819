/*
 * Tracks a single touch as movement relative to the last accepted position, and logs deltas only
 * once a move leaves a small dead zone. Touch down sets the reference point that later moves are
 * measured against. Like the absolute context, it has a one-way cancel flag that makes later
 * events no-ops.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Agent
{
    /// <summary>
    /// Input context for relative/delta touch input (virtual joystick).
    /// Touch movement produces delta values.
    /// </summary>
    public sealed class RelativeTouchContext : IInputContext
    {
        private readonly ILogger<RelativeTouchContext> _logger;
        /// <summary>
        /// These default to 0 until TouchDownEvent runs, so a move reported before any down is
        /// measured from the origin.
        /// </summary>
        private int _lastX;
        private int _lastY;
        private bool _cancelled = false;
        private const int DEAD_ZONE = 5;

        public RelativeTouchContext(ILogger<RelativeTouchContext> logger)
        {
            _logger = logger;
        }

        public int GetActionIndex()
        {
            return 0;
        }

        public void SetPointerCount(int pointerCount)
        {
            _logger.LogDebug("Pointer count: {Count}", pointerCount);
        }

        public bool TouchDownEvent(int eventX, int eventY, long eventTime, bool isNewFinger)
        {
            if (_cancelled)
                return false;

            _lastX = eventX;
            _lastY = eventY;
            _logger.LogDebug("Touch down at ({X},{Y})", eventX, eventY);
            return true;
        }

        public bool TouchMoveEvent(int eventX, int eventY, long eventTime)
        {
            if (_cancelled)
                return false;

            int deltaX = eventX - _lastX;
            int deltaY = eventY - _lastY;

            // The move is ignored only when both axes stay under DEAD_ZONE, and the reference
            // point is not updated then, so small moves accumulate: from (100,100), a move to
            // (103,102) is dropped, but a move to (105,101) gives delta (5,1) and becomes the new
            // reference.
            if (Math.Abs(deltaX) < DEAD_ZONE && Math.Abs(deltaY) < DEAD_ZONE)
                return true;

            _logger.LogDebug("Touch move delta: ({DeltaX},{DeltaY})", deltaX, deltaY);

            _lastX = eventX;
            _lastY = eventY;

            return true;
        }

        public void TouchUpEvent(int eventX, int eventY, long eventTime)
        {
            if (_cancelled)
                return;

            _logger.LogDebug("Touch up at ({X},{Y})", eventX, eventY);
        }

        public void CancelTouch()
        {
            _cancelled = true;
            _logger.LogDebug("Touch cancelled");
        }

        public bool IsCancelled()
        {
            return _cancelled;
        }
    }
}
