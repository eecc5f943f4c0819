using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;

namespace Agent;

/// <summary>Screen (or game window) capture encoded to H.264 by FFmpegVideoSource.</summary>
public sealed class ScreenCapture : IDisposable
{
    private readonly AgentConfiguration _config;
    private readonly ILogger<ScreenCapture> _logger;
    private FFmpegVideoSource _source;

    /// <summary>The rectangle the last Initialise captures.</summary>
    public Rectangle Bounds { get; private set; }

    public ScreenCapture(AgentConfiguration config, ILogger<ScreenCapture> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Captures bounds (the primary screen when null). forceVerySlowPreset is the software fallback
    /// StreamSession asks for once a hardware encoder produced no frames.
    /// </summary>
    public FFmpegVideoSource Initialise(Rectangle? bounds, int initialBitrateKbps = 0, bool forceVerySlowPreset = false)
    {
        var rect = Bounds = bounds ?? Screen.PrimaryScreen.Bounds;
        // Names other than the known ones ("auto" included) leave the choice to GpuDetector.
        var encoder = forceVerySlowPreset ? "libx264"
            : FfmpegEncoder(_config.PreferredEncoder)
              ?? FfmpegEncoder(new GpuDetector(_logger.CreateLoggerForType<GpuDetector>()).Detect().EncoderPreset)
              ?? "libx264";
        int bitrate = initialBitrateKbps > 0 ? initialBitrateKbps : _config.VideoBitrateKbps;
        _logger.LogInformation("Capture {Rect} at {Fps} fps with {Encoder}, {Kbps} kbps", rect, _config.TargetFps, encoder, bitrate);
        return _source = new FFmpegVideoSource(rect.X, rect.Y, rect.Width, rect.Height, _config.TargetFps, encoder, bitrate, _logger);
    }

    private static string FfmpegEncoder(string name) => name?.ToLowerInvariant() switch
    {
        "nvenc" => "h264_nvenc",
        "amf" => "h264_amf",
        "qsv" => "h264_qsv",
        "cpu" or "software" => "libx264",
        _ => null,
    };

    /// <summary>Cancelling the token stops the capture, as StopAsync does.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.Register(() => _source.CloseVideo());
        return _source.StartVideo();
    }

    public Task StopAsync() => _source?.CloseVideo() ?? Task.CompletedTask;

    public void SetBitrateKbps(int kbps) => _source?.SetBitrateKbps(kbps);

    public void RequestKeyframe() => _source?.ForceKeyFrame();

    public void Dispose() => _source?.CloseVideo();
}
