namespace Agent;

/// <summary>The playback audio settings IPlaybackAudioService reports; no caller reads a member yet.</summary>
public class AudioConfiguration
{
}
