using Concentus;
using Concentus.Enums;
using Microsoft.Extensions.Logging;
using NAudio.Codecs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorceryMedia.Abstractions;

namespace Agent;

/// <summary>
/// The system sound (what the speakers play) as 20 ms mono RTP frames: PCMU (G.711 µ-law, payload
/// type 0, 8 kHz) or OPUS (payload type 111, 48 kHz), as AgentConfiguration.AudioCodec says.
/// </summary>
public sealed class LoopbackAudioSource : IAudioSource
{
    private const int FrameMs = 20;
    private readonly ILogger<LoopbackAudioSource> _logger;
    private readonly bool _opus;
    private readonly int _sampleRate;
    private readonly List<float> _pending = new();
    private IWaveIn _capture;
    private BufferedWaveProvider _captured;
    private ISampleProvider _resampled;
    private IOpusEncoder _opusEncoder;
    private volatile bool _paused;

    public event EncodedSampleDelegate OnAudioSourceEncodedSample;

    public LoopbackAudioSource(ILogger<LoopbackAudioSource> logger, string codec)
    {
        _logger = logger;
        _opus = string.Equals(codec, "OPUS", StringComparison.OrdinalIgnoreCase);
        _sampleRate = _opus ? 48000 : 8000;
    }

    // Opus is always announced as two channels (RFC 7587); the frames sent are mono.
    public List<AudioFormat> GetAudioSourceFormats() => new()
    {
        _opus ? new AudioFormat(AudioCodecsEnum.OPUS, 111, 48000, 2) : new AudioFormat(AudioCodecsEnum.PCMU, 0, 8000),
    };

    public Task StartAudio()
    {
        // Off Windows this is the stand-in in stubs/Audio (namespace Agent), which hides NAudio's.
        _capture = new WasapiLoopbackCapture();
        _captured = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
        _resampled = _capture.WaveFormat.SampleRate == _sampleRate
            ? _captured.ToSampleProvider()
            : new WdlResamplingSampleProvider(_captured.ToSampleProvider(), _sampleRate);
        if (_opus) _opusEncoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_AUDIO, null);
        _capture.DataAvailable += OnCaptured;
        _capture.RecordingStopped += (_, e) => { if (e.Exception != null) _logger.LogWarning(e.Exception, "Loopback capture stopped"); };
        _capture.StartRecording();
        _logger.LogInformation("Loopback audio {Format} to {Codec}", _capture.WaveFormat, _opus ? "OPUS" : "PCMU");
        return Task.CompletedTask;
    }

    public Task PauseAudio() { _paused = true; return Task.CompletedTask; }

    public Task ResumeAudio() { _paused = false; return Task.CompletedTask; }

    public Task CloseAudio()
    {
        _capture?.StopRecording();
        _capture?.Dispose();
        _capture = null;
        return Task.CompletedTask;
    }

    private void OnCaptured(object sender, WaveInEventArgs e)
    {
        _captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
        int channels = _resampled.WaveFormat.Channels, read;
        var block = new float[1024 * channels];
        while ((read = _resampled.Read(block, 0, block.Length)) > 0)
            for (int i = 0; i + channels <= read; i += channels)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += block[i + c];
                _pending.Add(sum / channels);
            }

        int frameSamples = _sampleRate * FrameMs / 1000;
        for (; _pending.Count >= frameSamples; _pending.RemoveRange(0, frameSamples))
            if (!_paused) OnAudioSourceEncodedSample?.Invoke((uint)frameSamples, Encode(_pending.GetRange(0, frameSamples).ToArray()));
    }

    private byte[] Encode(float[] pcm)
    {
        if (!_opus) return pcm.Select(s => MuLawEncoder.LinearToMuLawSample((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue))).ToArray();
        var packet = new byte[1275];  // the largest Opus frame
        int length = _opusEncoder.Encode(pcm, pcm.Length, packet, packet.Length);
        return packet.Take(length).ToArray();
    }
}
