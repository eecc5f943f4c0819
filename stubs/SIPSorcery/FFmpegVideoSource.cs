// Stand-in for SIPSorceryMedia.FFmpeg's FFmpegVideoSource: runs Debian's ffmpeg command on a screen
// rectangle (gdigrab on Windows, x11grab on the X display elsewhere) with the chosen H.264 encoder and
// bitrate, and raises each encoded access unit (Annex-B, parameter sets and SEI with their picture) as
// one sample.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public class FFmpegVideoSource
{
    private readonly int _x, _y, _width, _height, _fps;
    private readonly string _encoder;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private int _bitrateKbps;
    private bool _running;
    private Process _live;  // the ffmpeg whose samples are raised
    private Process _next;  // its replacement (new bitrate or keyframe), live from its first access unit

    public event EncodedSampleDelegate OnVideoSourceEncodedSample;

    public FFmpegVideoSource(int x, int y, int width, int height, int fps, string encoder, int bitrateKbps, ILogger logger)
    {
        // 4:2:0 pictures need even sizes.
        (_x, _y, _width, _height, _fps, _encoder, _bitrateKbps, _logger) = (x, y, width & ~1, height & ~1, fps, encoder, bitrateKbps, logger);
    }

    public List<VideoFormat> GetVideoSourceFormats() => new() { new VideoFormat(VideoCodecsEnum.H264, 96, 90000, "packetization-mode=1") };

    public void SetVideoSourceFormat(VideoFormat format)
    {
        if (format.Codec != VideoCodecsEnum.H264) throw new NotSupportedException($"Only H.264 is offered, not {format.Codec}");
    }

    public Task StartVideo()
    {
        lock (_lock) { _running = true; Launch(); }
        return Task.CompletedTask;
    }

    public Task CloseVideo()
    {
        lock (_lock) { _running = false; Kill(_next); Kill(_live); _next = _live = null; }
        return Task.CompletedTask;
    }

    /// <summary>ffmpeg cannot change a running encoder's bitrate, so the command restarts with the new one.</summary>
    public void SetBitrateKbps(int kbps)
    {
        lock (_lock)
        {
            if (kbps == _bitrateKbps) return;
            _bitrateKbps = kbps;
            if (_running) Launch();
        }
    }

    /// <summary>
    /// ffmpeg cannot be asked for a keyframe while it runs, but a started encoder begins with one, so a
    /// request starts a replacement, unless one is already on its way.
    /// </summary>
    public void ForceKeyFrame()
    {
        lock (_lock) { if (_running && _next == null) Launch(); }
    }

    // ffmpeg takes about a second to start, so the live one keeps running until its replacement has a picture.
    private void Launch()
    {
        Kill(_next);
        var input = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? $"-f gdigrab -framerate {_fps} -offset_x {_x} -offset_y {_y} -video_size {_width}x{_height} -i desktop"
            : $"-f x11grab -framerate {_fps} -video_size {_width}x{_height} -i {Environment.GetEnvironmentVariable("DISPLAY") ?? ":0"}+{_x},{_y}";
        var tuning = _encoder == "libx264" ? "-preset ultrafast -tune zerolatency " : "";
        var pixels = _encoder == "h264_qsv" ? "nv12" : "yuv420p";
        var args = $"-hide_banner -loglevel error {input} -c:v {_encoder} {tuning}-pix_fmt {pixels} -bf 0 " +
                   $"-b:v {_bitrateKbps}k -maxrate {_bitrateKbps}k -bufsize {_bitrateKbps}k -f h264 pipe:1";
        _logger?.LogInformation("ffmpeg {Args}", args);
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        });
        ffmpeg.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) _logger?.LogWarning("ffmpeg: {Line}", e.Data); };
        ffmpeg.BeginErrorReadLine();
        _next = ffmpeg;
        new Thread(() => Split(ffmpeg)) { IsBackground = true, Name = "ffmpeg h264" }.Start();
    }

    // Split disposes the process once its output ends.
    private static void Kill(Process ffmpeg)
    {
        try { if (ffmpeg is { HasExited: false }) ffmpeg.Kill(); } catch (InvalidOperationException) { }
    }

    // Under the lock, so a replaced ffmpeg raises nothing after its replacement's keyframe.
    private bool Raise(Process ffmpeg, byte[] unit)
    {
        lock (_lock)
        {
            if (ffmpeg != _live)
            {
                if (ffmpeg != _next) return false;
                Kill(_live);
                (_live, _next) = (ffmpeg, null);
            }
            OnVideoSourceEncodedSample?.Invoke((uint)(90000 / _fps), unit);
            return true;
        }
    }

    /// <summary>
    /// Cuts ffmpeg's Annex-B output into access units: one starts at an SEI, SPS, PPS, delimiter or
    /// reserved 14-18 unit, or at a slice with first_mb_in_slice 0, once the current one holds a slice.
    /// </summary>
    private void Split(Process ffmpeg)
    {
        var stream = ffmpeg.StandardOutput.BaseStream;
        var data = new byte[1 << 20];
        int length = 0, scan = 0, read;
        bool hasSlice = false;
        try
        {
            while ((read = stream.Read(data, length, data.Length - length)) > 0)
            {
                length += read;
                for (; scan + 4 < length; scan++)
                {
                    if (data[scan] != 0 || data[scan + 1] != 0 || data[scan + 2] != 1) continue;
                    int type = data[scan + 3] & 0x1F;
                    bool slice = type is 1 or 5;
                    // ue(v) 0 is the single bit 1, so the first slice of a picture has the top bit set.
                    bool startsUnit = slice ? (data[scan + 4] & 0x80) != 0 : type is 6 or 7 or 8 or 9 or (>= 14 and <= 18);
                    if (startsUnit && hasSlice)
                    {
                        int end = scan > 0 && data[scan - 1] == 0 ? scan - 1 : scan;
                        var unit = new byte[end];
                        Buffer.BlockCopy(data, 0, unit, 0, end);
                        Buffer.BlockCopy(data, end, data, 0, length - end);
                        (length, scan, hasSlice) = (length - end, scan - end, false);
                        if (!Raise(ffmpeg, unit)) return;
                    }
                    hasSlice |= slice;
                    scan += 2;
                }
                if (length == data.Length) Array.Resize(ref data, data.Length * 2);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "H.264 sample handling stopped");
        }
        finally
        {
            lock (_lock) if (_next == ffmpeg) _next = null;  // died before its first picture
            ffmpeg.Dispose();
        }
    }
}
