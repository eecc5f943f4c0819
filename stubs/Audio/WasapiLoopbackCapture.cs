// Stand-in for NAudio's WasapiLoopbackCapture (WASAPI loopback: what the speakers play; Windows only).
// Compiled into the agent only off Windows; being in namespace Agent it hides NAudio.Wave's class of the
// same name. It plays the WAV file named by AGENT_LOOPBACK_WAV in real time, over and over, and raises
// what it plays as captured data in 10 ms slices, as WASAPI does.
using System.Diagnostics;
using NAudio.Wave;

namespace Agent;

public sealed class WasapiLoopbackCapture : IWaveIn
{
    public const string PathVariable = "AGENT_LOOPBACK_WAV";
    private readonly string _path;
    private volatile bool _recording;

    public WasapiLoopbackCapture()
    {
        _path = Environment.GetEnvironmentVariable(PathVariable);
        if (string.IsNullOrEmpty(_path)) throw new InvalidOperationException($"No loopback audio device: {PathVariable} names no WAV file");
        using var reader = new WaveFileReader(_path);
        WaveFormat = reader.WaveFormat;
    }

    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs> DataAvailable;

    public event EventHandler<StoppedEventArgs> RecordingStopped;

    public void StartRecording()
    {
        _recording = true;
        new Thread(Play) { IsBackground = true, Name = "WAV loopback" }.Start();
    }

    public void StopRecording() => _recording = false;

    public void Dispose() => _recording = false;

    // Like NAudio's capture thread, a failure ends the recording and is reported by RecordingStopped.
    private void Play()
    {
        Exception error = null;
        try
        {
            using var reader = new WaveFileReader(_path);
            var slice = new byte[WaveFormat.AverageBytesPerSecond / 100 / WaveFormat.BlockAlign * WaveFormat.BlockAlign];
            var clock = Stopwatch.StartNew();
            long played = 0;
            while (_recording)
            {
                int read = reader.Read(slice, 0, slice.Length);
                if (read == 0)
                {
                    if (reader.Position == 0) break;  // an empty file
                    reader.Position = 0;
                    continue;
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(slice, read));
                played += read;
                var ahead = TimeSpan.FromSeconds((double)played / WaveFormat.AverageBytesPerSecond) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
        }
        catch (Exception ex) { error = ex; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
