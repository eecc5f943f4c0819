using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Agent;

/// <summary>
/// Deployment settings kept apart from appsettings.json (which the panel rewrites): the backend
/// the agent connects to, the fallback TURN server and the official game server. Read once from
/// private-config.json beside the exe; a key left out reads as empty.
/// </summary>
public static class PrivateConfig
{
    private static readonly Dictionary<string, string?> _values =
        JsonSerializer.Deserialize<Dictionary<string, string?>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "private-config.json")))!;

    public static string BackendUrl => Get(nameof(BackendUrl));
    public static string TurnUrl => Get(nameof(TurnUrl));
    public static string TurnUsername => Get(nameof(TurnUsername));
    public static string TurnCredential => Get(nameof(TurnCredential));
    public static string GameServerIp => Get(nameof(GameServerIp));

    private static string Get(string key) => _values.TryGetValue(key, out var value) ? value ?? "" : "";
}
