namespace Agent;

/// <summary>
/// Tracks pointer/touch input state.
/// </summary>
public interface IInputContext
{
    /// <summary>
    /// Gets the action index for the current pointer.
    /// </summary>
    /// <returns>The action index.</returns>
    int GetActionIndex();

    /// <summary>
    /// Sets the number of active pointers.
    /// </summary>
    /// <param name="pointerCount">The pointer count.</param>
    void SetPointerCount(int pointerCount);

    /// <summary>
    /// Used to describe a touch down event.
    /// </summary>
    /// <param name="eventX">The X coordinate of the touch event.</param>
    /// <param name="eventY">The Y coordinate of the touch event.</param>
    /// <param name="eventTime">The time of the event.</param>
    /// <param name="isNewFinger">True if this is a new finger.</param>
    /// <returns>True if the event was accepted for processing.</returns>
    bool TouchDownEvent(int eventX, int eventY, long eventTime, bool isNewFinger);

    /// <summary>
    /// Used to describe a pointer move event.
    /// </summary>
    /// <param name="eventX">The X coordinate of the touch event.</param>
    /// <param name="eventY">The Y coordinate of the touch event.</param>
    /// <param name="eventTime">The time of the event.</param>
    /// <returns>True if the event was accepted for processing.</returns>
    bool TouchMoveEvent(int eventX, int eventY, long eventTime);

    /// <summary>
    /// Used to describe a pointer up event.
    /// </summary>
    /// <param name="eventX">The X coordinate of the touch event.</param>
    /// <param name="eventY">The Y coordinate of the touch event.</param>
    /// <param name="eventTime">The time of the event.</param>
    void TouchUpEvent(int eventX, int eventY, long eventTime);

    /// <summary>
    /// Cancels the current touch.
    /// </summary>
    void CancelTouch();

    /// <summary>
    /// Gets if the cancel flag was set or not
    /// </summary>
    /// <returns>True if the flag was set.</returns>
    bool IsCancelled();
}
