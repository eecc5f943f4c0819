using System;
using Microsoft.Extensions.Logging;

namespace Agent
{
    /// <summary>
    /// Factory for creating hardware-accelerated video encoders with fallback chain.
    /// Currently returns stub encoders.
    /// </summary>
    public sealed class HardwareEncoderFactory
    {
        private readonly ILogger<HardwareEncoderFactory> _logger;
        private readonly GpuDetector _gpuDetector;

        /// <summary>
        /// Each per-type logger built from this one forwards to it, so the detector and every
        /// encoder log through this factory's logger.
        /// </summary>
        public HardwareEncoderFactory(ILogger<HardwareEncoderFactory> logger)
        {
            _logger = logger;
            _gpuDetector = new GpuDetector(logger.CreateLoggerForType<GpuDetector>());
        }

        /// <summary>
        /// Create a video encoder based on detected GPU and preferences.
        /// </summary>
        /// <param name="width">Video width</param>
        /// <param name="height">Video height</param>
        /// <param name="fps">Frames per second</param>
        /// <param name="bitratekbps">Target bitrate in kbps</param>
        /// <param name="preferredEncoder">Preferred encoder type ("auto", "nvenc", "amf", "qsv", "software")</param>
        /// <returns>Video encoder instance</returns>
        public IVideoEncoder Create(int width, int height, int fps, int bitratekbps, string preferredEncoder = null)
        {
            // Any exception in this block lands in the catch, which then tries a fresh software
            // encoder. This includes a throw from Detect, which skips the preferred encoder, and
            // the two InvalidOperationExceptions on the software path.
            try
            {
                // Detect available GPU encoders
                var gpuInfo = _gpuDetector.Detect();

                // If specific encoder requested, try it first
                if (!string.IsNullOrEmpty(preferredEncoder) && preferredEncoder != "auto")
                {
                    // The "auto" check above is case-sensitive, but names are lowercased here. So
                    // "Auto" gets null from CreateSpecificEncoder and falls through to
                    // auto-detection, just like "auto".
                    var requestedEncoder = CreateSpecificEncoder(preferredEncoder, width, height, fps, bitratekbps);
                    // A null encoder (unknown name or failed constructor) and a false Initialize
                    // are handled the same way: both fall through to auto-detection.
                    if (requestedEncoder != null && requestedEncoder.Initialize(width, height, fps, bitratekbps))
                    {
                        _logger.LogInformation("Initialized preferred encoder: {Encoder}", preferredEncoder);
                        return requestedEncoder;
                    }
                    _logger.LogWarning("Preferred encoder {Encoder} not available, falling back to auto-detect", preferredEncoder);
                }

                // Auto-detect encoder based on GPU
                IVideoEncoder encoder = gpuInfo.Type switch
                {
                    GpuDetector.GpuType.NvidiaWithNvenc => CreateNvencEncoder(),
                    GpuDetector.GpuType.AmdWithAmf => CreateAmfEncoder(),
                    GpuDetector.GpuType.IntelWithQuickSync => CreateQsvEncoder(),
                    _ => CreateSoftwareEncoder()
                };

                // A GPU type with no matching case, including none detected, already maps to
                // software. If that encoder fails to initialize, the software path below is tried
                // a second time.
                if (encoder != null && encoder.Initialize(width, height, fps, bitratekbps))
                {
                    _logger.LogInformation("Using encoder: {Encoder} ({Gpu})", encoder.Name, gpuInfo.Name);
                    return encoder;
                }

                // Fallback to software encoder
                _logger.LogWarning("Primary encoder initialization failed, falling back to software");
                var fallback = CreateSoftwareEncoder();
                if (fallback == null)
                {
                    throw new InvalidOperationException("Software encoder creation failed");
                }

                if (!fallback.Initialize(width, height, fps, bitratekbps))
                {
                    throw new InvalidOperationException("Software encoder initialization failed");
                }

                return fallback;
            }
            catch (Exception ex)
            {
                // Also reached when the software fallback above throws, so software creation is
                // attempted once more here.
                _logger.LogError(ex, "Exception during encoder creation, using software encoder");
                var softwareEncoder = CreateSoftwareEncoder();
                if (softwareEncoder == null)
                {
                    throw new InvalidOperationException("Failed to create fallback software encoder");
                }

                if (!softwareEncoder.Initialize(width, height, fps, bitratekbps))
                {
                    // A bare throw rethrows the exception that brought control into this catch,
                    // keeping its stack trace. The software initialization failure is not reported
                    // separately.
                    throw;
                }

                return softwareEncoder;
            }
        }

        /// <summary>
        /// Matching ignores case. An unknown name yields null, which Create treats as unavailable.
        /// Create passes the size, rate and bitrate to Initialize afterwards.
        /// </summary>
        private IVideoEncoder CreateSpecificEncoder(string encoderType, int width, int height, int fps, int bitratekbps)
        {
            return encoderType.ToLowerInvariant() switch
            {
                "nvenc" => CreateNvencEncoder(),
                "amf" => CreateAmfEncoder(),
                "qsv" => CreateQsvEncoder(),
                "software" => CreateSoftwareEncoder(),
                _ => null
            };
        }

        /// <summary>
        /// Each Create*Encoder method turns a constructor exception into a logged null, so callers
        /// must check for null. Software failures are logged as errors, since no fallback follows.
        /// </summary>
        private IVideoEncoder CreateNvencEncoder()
        {
            try
            {
                _logger.LogDebug("Creating NVENC encoder (stub)");
                return new NvencEncoderStub(_logger.CreateLoggerForType<NvencEncoderStub>());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create NVENC encoder");
                return null;
            }
        }

        private IVideoEncoder CreateAmfEncoder()
        {
            try
            {
                _logger.LogDebug("Creating AMF encoder (stub)");
                return new AmfEncoderStub(_logger.CreateLoggerForType<AmfEncoderStub>());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create AMF encoder");
                return null;
            }
        }

        private IVideoEncoder CreateQsvEncoder()
        {
            try
            {
                _logger.LogDebug("Creating QuickSync encoder (stub)");
                return new QsvEncoderStub(_logger.CreateLoggerForType<QsvEncoderStub>());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to create QuickSync encoder");
                return null;
            }
        }

        private IVideoEncoder CreateSoftwareEncoder()
        {
            try
            {
                _logger.LogDebug("Creating software encoder (libx264)");
                return new SoftwareEncoderStub(_logger.CreateLoggerForType<SoftwareEncoderStub>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create software encoder");
                return null;
            }
        }
    }

    /// <summary>
    /// NVENC encoder stub - reports readiness without encoding.
    /// </summary>
    internal sealed class NvencEncoderStub : IVideoEncoder
    {
        private readonly ILogger _logger;

        public string Name => "NVENC (H.264)";
        public bool IsHealthy => true;

        public NvencEncoderStub(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns true for any arguments, so the factory accepts this encoder whatever size, rate
        /// and bitrate it is given.
        /// </summary>
        public bool Initialize(int width, int height, int fps, int bitratekbps)
        {
            // Just indicate readiness
            return true;
        }

        public void SetBitrate(int bitratekbps)
        {
            // No-op
        }

        public void RequestKeyframe()
        {
            // No-op
        }

        public void Dispose()
        {
            // No-op
        }
    }

    /// <summary>
    /// AMF encoder stub - reports readiness without encoding.
    /// </summary>
    internal sealed class AmfEncoderStub : IVideoEncoder
    {
        private readonly ILogger _logger;

        public string Name => "AMF (H.264)";
        public bool IsHealthy => true;

        public AmfEncoderStub(ILogger logger)
        {
            _logger = logger;
        }

        public bool Initialize(int width, int height, int fps, int bitratekbps)
        {
            // Just indicate readiness
            return true;
        }

        public void SetBitrate(int bitratekbps)
        {
            // No-op
        }

        public void RequestKeyframe()
        {
            // No-op
        }

        public void Dispose()
        {
            // No-op
        }
    }

    /// <summary>
    /// QuickSync encoder stub - reports readiness without encoding.
    /// </summary>
    internal sealed class QsvEncoderStub : IVideoEncoder
    {
        private readonly ILogger _logger;

        public string Name => "QuickSync (H.264)";
        public bool IsHealthy => true;

        public QsvEncoderStub(ILogger logger)
        {
            _logger = logger;
        }

        public bool Initialize(int width, int height, int fps, int bitratekbps)
        {
            // Just indicate readiness
            return true;
        }

        public void SetBitrate(int bitratekbps)
        {
            // No-op
        }

        public void RequestKeyframe()
        {
            // No-op
        }

        public void Dispose()
        {
            // No-op
        }
    }

    /// <summary>
    /// Software encoder stub - reports readiness without encoding.
    /// </summary>
    internal sealed class SoftwareEncoderStub : IVideoEncoder
    {
        private readonly ILogger _logger;

        public string Name => "Software (libx264)";
        public bool IsHealthy => true;

        public SoftwareEncoderStub(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This also always returns true, so the factory's software fallback always succeeds with
        /// this class.
        /// </summary>
        public bool Initialize(int width, int height, int fps, int bitratekbps)
        {
            // Just indicate readiness
            return true;
        }

        public void SetBitrate(int bitratekbps)
        {
            // No-op
        }

        public void RequestKeyframe()
        {
            // No-op
        }

        public void Dispose()
        {
            // No-op
        }
    }
}
