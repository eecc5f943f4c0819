namespace Agent;

/// <summary>
/// Represents the connection state of the TALLAREL Agent application.
/// </summary>
public enum AgentConnectionState
{
    /// <summary>
    /// Agent is connected to the relay and ready to stream.
    /// </summary>
    Connected,

    /// <summary>
    /// Agent is not connected to any relay.
    /// </summary>
    Disconnected,

    /// <summary>
    /// Agent is attempting to connect.
    /// </summary>
    Connecting,

    /// <summary>
    /// Agent is connected but waiting for user login.
    /// </summary>
    WaitingForLogin,
}
