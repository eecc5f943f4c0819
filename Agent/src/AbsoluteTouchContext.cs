/*
 * Converts touch events from screen pixel coordinates into game coordinates by proportional
 * integer scaling, and logs each converted point. A one-way cancel flag turns every later event
 * into a no-op. Once cancelled, down and move events return false instead of true, and up events
 * do nothing.
 */
using Microsoft.Extensions.Logging;

namespace Agent
{
    /// <summary>
    /// Input context for absolute touch coordinates (direct mapping).
    /// Screen coordinates map directly to game coordinates.
    /// </summary>
    public sealed class AbsoluteTouchContext : IInputContext
    {
        private readonly ILogger<AbsoluteTouchContext> _logger;
        private readonly int _screenWidth;
        private readonly int _screenHeight;
        private readonly int _gameWidth;
        private readonly int _gameHeight;
        /// <summary>
        /// Set only by CancelTouch and never cleared, so cancellation lasts for the life of the
        /// instance.
        /// </summary>
        private bool _cancelled = false;

        public AbsoluteTouchContext(ILogger<AbsoluteTouchContext> logger, int screenWidth, int screenHeight, int gameWidth, int gameHeight)
        {
            _logger = logger;
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;
            _gameWidth = gameWidth;
            _gameHeight = gameHeight;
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

            // Multiplying before dividing keeps precision in integer math: with a 1080-wide screen
            // and a 1920-wide game, x=540 gives 540*1920/1080 = 960, whereas dividing 540/1080
            // first would truncate to 0. A zero screen width or height throws
            // DivideByZeroException.
            int gameX = eventX * _gameWidth / _screenWidth;
            int gameY = eventY * _gameHeight / _screenHeight;

            _logger.LogDebug("Touch down: screen({X},{Y}) -> game({GameX},{GameY})", eventX, eventY, gameX, gameY);
            return true;
        }

        public bool TouchMoveEvent(int eventX, int eventY, long eventTime)
        {
            if (_cancelled)
                return false;

            int gameX = eventX * _gameWidth / _screenWidth;
            int gameY = eventY * _gameHeight / _screenHeight;

            _logger.LogDebug("Touch move: game({GameX},{GameY})", gameX, gameY);
            return true;
        }

        public void TouchUpEvent(int eventX, int eventY, long eventTime)
        {
            if (_cancelled)
                return;

            int gameX = eventX * _gameWidth / _screenWidth;
            int gameY = eventY * _gameHeight / _screenHeight;

            _logger.LogDebug("Touch up: game({GameX},{GameY})", gameX, gameY);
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
