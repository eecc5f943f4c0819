/*
 * Picks a video encoder by running ffmpeg with -encoders and searching its output for hardware
 * H.264 encoder names, in the order NVIDIA NVENC, AMD AMF, then Intel QuickSync. The first name
 * found decides the returned GpuInfo and its preset string. If none is found, or anything throws,
 * the result is the software libx264 entry. Each check starts its own ffmpeg process, so a
 * software fallback costs three runs, and a missing ffmpeg makes every check see no output.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace Agent
{
    public sealed class GpuDetector
    {
        public enum GpuType
        {
            Unknown,
            NvidiaWithNvenc,
            AmdWithAmf,
            IntelWithQuickSync,
            Software
        }

        public class GpuInfo
        {
            public GpuType Type { get; set; }
            public string Name { get; set; } = "";
            /// <summary>
            /// Detect sets this to nvenc, amf, qsv or software in every result it returns. The
            /// default remains only on instances created directly.
            /// </summary>
            public string EncoderPreset { get; set; } = "auto";
        }

        private readonly ILogger<GpuDetector> _logger;

        public GpuDetector(ILogger<GpuDetector> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Order matters. When ffmpeg lists several hardware encoders, the first in this sequence
        /// wins, and later checks are never run.
        /// </summary>
        public GpuInfo Detect()
        {
            try
            {
                // Try NVIDIA first (NVENC encoder via ffmpeg query)
                if (DetectNvidiaWithNvenc())
                {
                    _logger.LogInformation("GPU Detected: NVIDIA with NVENC support");
                    return new GpuInfo
                    {
                        Type = GpuType.NvidiaWithNvenc,
                        Name = "NVIDIA (NVENC)",
                        EncoderPreset = "nvenc"
                    };
                }

                // Try AMD (AMF encoder via ffmpeg query)
                if (DetectAmdWithAmf())
                {
                    _logger.LogInformation("GPU Detected: AMD with AMF support");
                    return new GpuInfo
                    {
                        Type = GpuType.AmdWithAmf,
                        Name = "AMD (AMF)",
                        EncoderPreset = "amf"
                    };
                }

                // Try Intel (check for QuickSync via ffmpeg query)
                if (DetectIntelWithQuickSync())
                {
                    _logger.LogInformation("GPU Detected: Intel with QuickSync support");
                    return new GpuInfo
                    {
                        Type = GpuType.IntelWithQuickSync,
                        Name = "Intel (QuickSync)",
                        EncoderPreset = "qsv"
                    };
                }

                // Fallback to software
                _logger.LogWarning("No hardware GPU encoder detected, falling back to software (libx264)");
                return new GpuInfo
                {
                    Type = GpuType.Software,
                    Name = "Software (libx264)",
                    EncoderPreset = "software"
                };
            }
            catch (Exception ex)
            {
                // Reached only if logging or building the result throws, because each detection
                // method catches its own errors.
                _logger.LogError(ex, "Exception during GPU detection, using software encoder");
                return new GpuInfo
                {
                    Type = GpuType.Software,
                    Name = "Software (libx264)",
                    EncoderPreset = "software"
                };
            }
        }

        private bool DetectNvidiaWithNvenc()
        {
            try
            {
                // Check if NVENC encoder is available
                var result = RunCommand("ffmpeg", "-encoders");
                // A plain substring test on the whole listing, so any output text containing
                // h264_nvenc counts as a match.
                return result.Contains("h264_nvenc");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "NVIDIA/NVENC detection failed");
                return false;
            }
        }

        private bool DetectAmdWithAmf()
        {
            try
            {
                // Check if AMF encoder is available
                var result = RunCommand("ffmpeg", "-encoders");
                // Runs ffmpeg again rather than reusing the first listing, and matches h264_amf
                // anywhere in the output.
                return result.Contains("h264_amf");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "AMD/AMF detection failed");
                return false;
            }
        }

        private bool DetectIntelWithQuickSync()
        {
            try
            {
                // Check if QSV encoder is available
                var result = RunCommand("ffmpeg", "-encoders");
                // The last hardware check. A miss here leads Detect to the software result.
                return result.Contains("h264_qsv");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Intel/QuickSync detection failed");
                return false;
            }
        }

        private string RunCommand(string command, string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };

                using var process = new Process { StartInfo = psi };
                process.Start();
                // Stdout is read to the end before waiting for exit, which avoids a hang when the
                // child fills the redirected pipe. There is no timeout, so a stalled ffmpeg blocks
                // the caller.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            catch
            {
                // Any failure, such as ffmpeg not being found on the PATH, yields no output, so no
                // encoder name is matched.
                return "";
            }
        }
    }
}
