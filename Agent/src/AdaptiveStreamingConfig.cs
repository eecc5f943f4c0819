using System.Text.Json.Serialization;

namespace Agent;

/// <summary>
/// A single quality level for adaptive streaming. Defines fps, output resolution, bitrate.
/// </summary>
public sealed class QualityLevel
{
    /// <summary>Display name (e.g., "HD", "SD", "Min").</summary>
    public string Name { get; set; } = "SD";

    /// <summary>Target fps for this level.</summary>
    public int Fps { get; set; } = 20;

    /// <summary>Video bitrate in kbps for this level.</summary>
    public int BitrateKbps { get; set; } = 800;

    /// <summary>Output resolution width sent to browser/VLC viewer. 0 = keep capture resolution.</summary>
    public int OutputWidth { get; set; }

    /// <summary>Output resolution height sent to browser/VLC viewer. 0 = keep capture resolution.</summary>
    public int OutputHeight { get; set; }
}

/// <summary>
/// Adaptive streaming configuration shared between server and agent.
/// The server stores this in the DB and pushes to agents via DataChannel.
/// The agent uses this config locally to adjust quality based on network stats.
/// </summary>
public sealed class AdaptiveStreamingConfig
{
    /// <summary>Enable adaptive streaming.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Loss percentage threshold for level 1 drop.</summary>
    public int LossLevelDrop1Pct { get; set; } = 5;

    /// <summary>Loss percentage threshold for level 2 drop.</summary>
    public int LossLevelDrop2Pct { get; set; } = 10;

    /// <summary>RTT threshold (ms) for level 1 drop.</summary>
    public int RttDropMs { get; set; } = 400;

    /// <summary>Number of consecutive clean 2-second ticks needed to upgrade quality.</summary>
    public int CleanTicksToUpgrade { get; set; } = 4;

    /// <summary>Interval between ping measurements in milliseconds.</summary>
    public int PingIntervalMs { get; set; } = 2000;

    /// <summary>
    /// Ordered list of quality levels from highest (index 0) to lowest.
    /// The agent starts at the level matching the configured TargetFps/Resolution
    /// and walks down this list when lag is detected, then walks back up when the
    /// connection stabilizes.
    /// </summary>
    public List<QualityLevel> Levels { get; set; } = DefaultLevels();

    /// <summary>
    /// Builds a new list per call, so one config's levels are never shared with another. A Levels
    /// array in JSON replaces this list rather than adding to it. With OutputWidth/OutputHeight of
    /// 0, the top three levels differ only in fps and bitrate. VeryLow and Min rescale to 960x720
    /// and 640x480, keeping the 4:3 shape of 1280x960. Bitrate roughly halves per step: 1500, 800,
    /// 400, 200, 100 kbps.
    /// </summary>
    private static List<QualityLevel> DefaultLevels() => new()
    {
        new QualityLevel { Name = "HD", Fps = 25, BitrateKbps = 1500, OutputWidth = 0, OutputHeight = 0 },                   // Game default 1280x960
        new QualityLevel { Name = "SD", Fps = 20, BitrateKbps = 800, OutputWidth = 0, OutputHeight = 0 },                   // Game default 1280x960
        new QualityLevel { Name = "Low", Fps = 15, BitrateKbps = 400, OutputWidth = 0, OutputHeight = 0 },                  // Game default 1280x960
        new QualityLevel { Name = "VeryLow", Fps = 12, BitrateKbps = 200, OutputWidth = 960, OutputHeight = 720 },           // Scaled down from 1280x960
        new QualityLevel { Name = "Min", Fps = 10, BitrateKbps = 100, OutputWidth = 640, OutputHeight = 480 },               // Scaled down from 1280x960
    };
}
