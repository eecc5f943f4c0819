using System.Text.Json.Serialization;

namespace Agent;

/// <summary>
/// Loaded from appsettings.json with case-insensitive property names. Members marked JsonIgnore are
/// neither read from nor written to the file, so they keep the values set in code.
/// </summary>
public sealed class AgentConfiguration
{
    /// <summary>Path relative to AppContext.BaseDirectory (i.e. &lt;exe dir&gt; / game / main.exe)</summary>
    [JsonIgnore]
    public string GameExecutable => Path.Combine(AppContext.BaseDirectory, "game", "main.exe");

    /// <summary>
    /// These defaults are above the top default adaptive level, HD at 25 fps and 1500 kbps.
    /// </summary>
    public int TargetFps { get; set; } = 30;
    public int VideoBitrateKbps { get; set; } = 3000;

    /// <summary>Preferred encoder: "auto" = pick fastest available, "qsv", "amf", "nvenc", "cpu" = force CPU.</summary>
    public string PreferredEncoder { get; set; } = "auto";

    /// <summary>Audio codec for outgoing RTP audio. "PCMU" (G.711 µ-law, PT 0) or "OPUS" (PT 111).
    /// G.711 0.3ms vs Opus 0.4ms, no difference for voice, saves CPU.</summary>
    public string AudioCodec { get; set; } = "PCMU";

    public int CaptureAdapterIndex { get; set; } = 0;
    public int CaptureMonitorIndex { get; set; } = 0;
    public int AudioInDeviceIndex { get; set; } = 0;

    /// <summary>
    /// When true, keyboard and mouse events are sent directly to the game window using
    /// PostMessage and RemotePlay jitter protection behavior. Leave false for modern games.
    /// </summary>
    public bool ForceSendInput { get; set; } = false;

    /// <summary>
    /// When true, keyboard and mouse events are redirected to the game window using
    /// Initially RemotePlay, the redirection hook installed; it triggers only when the game window is not in focus.
    /// Some games ignore PostMessage input hence this feature; Leave true for modern games.
    /// </summary>
    public bool ForceToFocus { get; set; } = true;

    public string AgentName { get; set; } = "";
    public string GameResolution { get; set; } = "1280x960";

    public string GameVersion { get; set; } = "0";

    /// <summary>
    /// Optional local IP address to bind ICE candidates to.
    /// If empty, the system auto-detects a non-loopback, non-APIPA, non-virtual IPv4.
    /// </summary>
    public string LocalIpAddress { get; set; } = "";

    /// <summary>
    /// URL of the update server. The agent checks this URL for game file updates.
    /// Example: "https://updates.example.com"
    /// </summary>
    [JsonIgnore]
    public string UpdateServerUrl { get; set; } = "https://updates-cdn.belvirel.com";

    /// <summary>
    /// Adaptive streaming configuration. The agent starts at the highest quality level
    /// and automatically degrades when network stats indicate lag (loss, RTT, jitter buffer).
    /// Levels are defined server-side and pushed to agents via DataChannel.
    /// </summary>
    public AdaptiveStreamingConfig AdaptiveStreaming { get; set; } = new();

    /// <summary>
    /// Overwrites the whole file, including the adaptive levels, with PascalCase names that loading
    /// accepts because it ignores case. GameExecutable and UpdateServerUrl are left out.
    /// </summary>
    public async Task SaveAsync(string path)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json);
    }
}
