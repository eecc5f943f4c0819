// Stand-in for SIPSorceryMedia.Abstractions (not served): the media formats and the audio source
// interface the agent uses, written from its callers.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SIPSorceryMedia.Abstractions;

/// <summary>One encoded access unit (video) or audio frame, with its duration in RTP clock units.</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public enum VideoCodecsEnum { H264 }

public enum AudioCodecsEnum { PCMU, OPUS }

public class VideoFormat
{
    public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        Parameters = parameters;
    }

    public VideoCodecsEnum Codec { get; }
    /// <summary>The RTP payload type in the SDP.</summary>
    public int FormatID { get; }
    public int ClockRate { get; }
    /// <summary>The a=fmtp text, or null.</summary>
    public string Parameters { get; }
    public string FormatName => Codec.ToString();
}

public class AudioFormat
{
    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channelCount = 1, string parameters = null)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        ChannelCount = channelCount;
        Parameters = parameters;
    }

    public AudioCodecsEnum Codec { get; }
    /// <summary>The RTP payload type in the SDP (PCMU 0, OPUS 111).</summary>
    public int FormatID { get; }
    public int ClockRate { get; }
    public int ChannelCount { get; }
    public string Parameters { get; }
    /// <summary>Name as written in a=rtpmap (PCMU, opus).</summary>
    public string FormatName => Codec == AudioCodecsEnum.OPUS ? "opus" : Codec.ToString();
}

public interface IAudioSource
{
    event EncodedSampleDelegate OnAudioSourceEncodedSample;
    List<AudioFormat> GetAudioSourceFormats();
    Task StartAudio();
    Task PauseAudio();
    Task ResumeAudio();
    Task CloseAudio();
}
