namespace Agent;

/// <summary>
/// Agent-side video encoder interface.
/// </summary>
public interface IVideoEncoder : IDisposable
{
    string Name { get; }

    /// <summary>
    /// Allocate encoder (and intermediate GPU surface if needed).
    /// </summary>
    bool Initialize(int width, int height, int fps, int bitratekbps);

    /// <summary>
    /// Reconfigure target bitrate without recreating the encoding session.
    /// </summary>
    void SetBitrate(int bitratekbps);

    /// <summary>
    /// Force generation of a keyframe.
    /// </summary>
    void RequestKeyframe();

    /// <summary>
    /// True if the encoder is in a valid, healthy state.
    /// </summary>
    bool IsHealthy { get; }
}

/// <summary>
/// Audio playback format.
/// </summary>
public enum AudioPlaybackFormat
{
    /// <summary>
    /// Members take the values 0, 1 and 2 in order. Reordering them changes any stored or
    /// transmitted numeric value.
    /// </summary>
    PCM16,      // 16-bit PCM
    AAC,        // AAC codec
    Opus,       // Opus codec
}
