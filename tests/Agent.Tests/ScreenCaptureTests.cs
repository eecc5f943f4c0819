using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

// Runs ffmpeg's x11grab on the X display (xvfb-run).
public class ScreenCaptureTests
{
    [Fact]
    public async Task SoftwareFallback_OverridesTheHardwareEncoder_OneAccessUnitPerSample()
    {
        var config = new AgentConfiguration { PreferredEncoder = "nvenc", TargetFps = 30 };
        using var capture = new ScreenCapture(config, NullLogger<ScreenCapture>.Instance);
        var source = capture.Initialise(new Rectangle(0, 0, 320, 240), 500, forceVerySlowPreset: true);
        var samples = new BlockingCollection<(uint duration, byte[] unit)>();
        source.OnVideoSourceEncodedSample += (duration, unit) => samples.Add((duration, unit));

        await capture.StartAsync(CancellationToken.None);
        var got = Enumerable.Range(0, 3).Select(_ => samples.TryTake(out var s, 10000) ? s : default).ToArray();
        await capture.StopAsync();

        // Durations are in the 90 kHz RTP clock: 90000 / 30 fps = 3000 ticks per frame.
        Assert.All(got, s => Assert.Equal(90000u / 30, s.duration));
        // libx264 signs its first picture with an SEI naming itself.
        Assert.Contains("x264", Encoding.ASCII.GetString(got[0].unit));
        // SEI (type 6) is left out. The first unit must bring SPS (7), PPS (8), then an IDR slice
        // (5), in that order of first appearance.
        Assert.Equal(new[] { 7, 8, 5 }, NalTypes(got[0].unit).Where(t => t != 6).Distinct());
        Assert.All(got, s => Assert.Equal(1, Pictures(s.unit)));
    }

    static IEnumerable<(int type, int next)> Nals(byte[] au)
    {
        // i + 4 < au.Length keeps both the NAL header byte and the byte after it in range.
        // Four-byte start codes are matched by their last three bytes.
        for (int i = 0; i + 4 < au.Length; i++)
            if (au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1) yield return (au[i + 3] & 0x1F, au[i + 4]);
    }

    static IEnumerable<int> NalTypes(byte[] au) => Nals(au).Select(n => n.type);

    // Slices whose first_mb_in_slice is 0 (top bit set) begin a picture.
    static int Pictures(byte[] au) => Nals(au).Count(n => n.type is 1 or 5 && (n.next & 0x80) != 0);
}
