using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Codecs;
using NAudio.Wave;
using Xunit;

namespace Agent.Tests;

public class LoopbackAudioSourceTests
{
    [Fact]
    public async Task Pcmu_TurnsTheSystemSoundInto20msMuLawFrames()
    {
        // What the speakers play: a 400 Hz tone at half scale, 48 kHz stereo, through the WAV stand-in.
        var wav = Path.Combine(Path.GetTempPath(), "loopback-tone.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(48000, 16, 2)))
            for (int i = 0; i < 48000; i++)
            {
                var s = (short)(16384 * Math.Sin(2 * Math.PI * 400 * i / 48000));
                writer.WriteSample(s / 32768f);
                writer.WriteSample(s / 32768f);
            }
        Environment.SetEnvironmentVariable(WasapiLoopbackCapture.PathVariable, wav);

        var source = new LoopbackAudioSource(NullLogger<LoopbackAudioSource>.Instance, "PCMU");
        var frames = new BlockingCollection<(uint duration, byte[] sample)>();
        source.OnAudioSourceEncodedSample += (duration, sample) => frames.Add((duration, sample));
        await source.StartAudio();
        var got = Enumerable.Range(0, 5).Select(_ => frames.TryTake(out var f, 2000) ? f : default).ToArray();
        await source.CloseAudio();

        Assert.Equal(0, source.GetAudioSourceFormats().Single().FormatID);
        Assert.All(got, f => Assert.Equal((160u, 160), (f.duration, f.sample.Length)));
        // Decoded back, the later frames carry the tone's peaks (the resampler's filter settles first).
        var decoded = got.Skip(2).SelectMany(f => f.sample).Select(MuLawDecoder.MuLawToLinearSample).ToArray();
        Assert.InRange(decoded.Max(), 15000, 17500);
        Assert.InRange(decoded.Min(), -17500, -15000);
    }
}
