using System.Text.Json.Serialization;

namespace Agent.Models;

/// <summary>
/// Represents a mouse click event sent from the viewer to the agent.
/// Coordinates are normalized 0-1.
/// </summary>
public record MouseClickEvent
{
    /// <summary>
    /// A get-only property is always written as "mc" and ignored on read. It acts as the fixed type
    /// tag for this message.
    /// </summary>
    [JsonPropertyName("t")]
    public string T => "mc";

    /// <summary>
    /// Normalized X coordinate (0 = left, 1 = right).
    /// </summary>
    [JsonPropertyName("nx")]
    public required float Nx { get; init; }

    /// <summary>
    /// Normalized Y coordinate (0 = top, 1 = bottom).
    /// </summary>
    [JsonPropertyName("ny")]
    public required float Ny { get; init; }

    /// <summary>
    /// Button mask: bit 0 = primary (left), bit 1 = secondary (right).
    /// </summary>
    [JsonPropertyName("b")]
    public required int B { get; init; }

    /// <summary>
    /// Down flag: 1 = pressed, 0 = released.
    /// </summary>
    [JsonPropertyName("d")]
    public required int D { get; init; }
}

/// <summary>
/// Represents a keyboard event sent from the viewer to the agent.
/// </summary>
public record KeyboardEvent
{
    /// <summary>
    /// Fixed tag "k", always written and never read back.
    /// </summary>
    [JsonPropertyName("t")]
    public string T => "k";

    /// <summary>
    /// Key name (e.g., "w", "a", "Space", "Return").
    /// </summary>
    [JsonPropertyName("k")]
    public required string K { get; init; } = string.Empty;

    /// <summary>
    /// Down flag: 1 = pressed, 0 = released.
    /// </summary>
    [JsonPropertyName("d")]
    public required int D { get; init; }
}

/// <summary>
/// Represents a generic signaling message for WebRTC negotiation.
/// </summary>
public record SignalingMessage
{
    /// <summary>
    /// Because the property is required, every object initializer and every deserialized message
    /// must supply Type. The empty default is overwritten in both cases.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; } = string.Empty;
}

/// <summary>
/// Represents an auth message sent by each peer after registering with the broker.
/// </summary>
public record AuthMessage
{
    /// <summary>
    /// Get-only, so "auth" is always written and never deserialized. Role, by contrast, defaults to
    /// "agent" when it is not set.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type => "auth";

    /// <summary>
    /// The shared room/session password entered by the user.
    /// </summary>
    [JsonPropertyName("token")]
    public required string Token { get; init; } = string.Empty;

    /// <summary>
    /// Specifies which side connected to the broker.
    /// "agent" — the streaming machine; "viewer" — the remote controller.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = "agent";

    /// <summary>
    /// Optional agent secret; omitted when null.
    /// </summary>
    [JsonPropertyName("agentSecret")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AgentSecret { get; init; }

    /// <summary>
    /// Unique agent identifier; omitted when null.
    /// </summary>
    [JsonPropertyName("agentId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AgentId { get; init; }

    /// <summary>
    /// Optional display name for this agent; omitted when null.
    /// </summary>
    [JsonPropertyName("agentName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AgentName { get; init; }
}

/// <summary>
/// Agent → broker status message, sent when the agent's streaming state
/// changes (e.g. "idle" or "streaming").
/// </summary>
public record AgentStatusMessage
{
    /// <summary>
    /// Fixed "status" tag. State is required, so its "idle" default never survives construction.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type => "status";

    /// <summary>
    /// Agent state: "idle" (not streaming) or "streaming".
    /// </summary>
    [JsonPropertyName("state")]
    public required string State { get; init; } = "idle";
}
