namespace Agent;

/// <summary>
/// Audio playback service.
/// </summary>
public interface IPlaybackAudioService : IDisposable
{
    /// <summary>
    /// Returns the configuration for audio playback.
    /// </summary>
    AudioConfiguration GetConfiguration();

    /// <summary>
    /// Starts/prepares the playback service.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops playback and cleans up resources.
    /// </summary>
    void Stop();

    /// <summary>
    /// Submit PCM audio data to the playback service.
    /// </summary>
    /// <param name="audioData">Audio samples in the configured format (e.g., PCM 48kHz stereo).</param>
    /// <param name="offsetBytes">Byte offset into audioData buffer where valid samples start.</param>
    /// <param name="lengthBytes">Number of valid bytes to read starting at offset.</param>
    void SubmitAudioFrame(byte[] audioData, int offsetBytes, int lengthBytes);

    /// <summary>
    /// Get the current playback position in milliseconds.
    /// Returns 0 if not supported or not playing.
    /// </summary>
    int GetPlaybackPositionMs();

    /// <summary>
    /// Returns true if audio is currently playing.
    /// </summary>
    bool IsPlaying();
}
