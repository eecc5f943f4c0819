using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace Agent.Tests;

// The app's side is the stand-in peer connection, talking to AgentService through a broker socket as
// the portal relays it; the agent streams the Xvfb screen with the game stand-in on it.
// The agent connects with the stored token, and game/ is shared with ProcessManagerTests.
[Collection("AppData")]
public class StreamSessionTests : IDisposable
{
    // LAN mode keeps host candidates, except those on 127.0.0.1, so the agent binds another loopback address.
    private readonly AgentConfiguration _config = new() { LocalIpAddress = "127.0.0.3", PreferredEncoder = "cpu" };
    private readonly string? _savedToken = SecureStorage.LoadToken();
    private readonly Broker _broker = new();
    private readonly LogLines _log = new();
    private readonly AgentService _agent;
    private readonly RTCPeerConnection _app = new(new RTCConfiguration());
    private readonly BlockingCollection<byte[]> _video = new();
    private Broker.Socket? _ws;

    public StreamSessionTests()
    {
        SecureStorage.SaveToken("tok-stream");
        Directory.CreateDirectory(Path.GetDirectoryName(_config.GameExecutable)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "main.exe"), _config.GameExecutable, true);
        _agent = new AgentService(_config, LoggerFactory.Create(b => b.AddProvider(_log)));
        Task.Run(() => _agent.StartAsync());
        _app.OnVideoFrameReceived += (_, _, sample) => _video.Add(sample);
    }

    public void Dispose()
    {
        // Stop ends the game and the session (its ffmpeg) before the agent goes.
        if (_ws != null)
        {
            _ws.Send("{\"type\":\"control\",\"action\":\"stop\"}");
            while (_ws.Receive() != "{\"type\":\"status\",\"state\":\"idle\"}") { }
        }
        _agent.Dispose();
        _broker.Dispose();
        _app.close();
        if (_savedToken != null) SecureStorage.SaveToken(_savedToken); else SecureStorage.ClearToken();
    }

    [Fact]
    public async Task A6_TheAppsOfferIsAnswered_AndTheScreenArrivesAsH264()
    {
        await StreamAsync();

        Assert.True(_video.TryTake(out var sample, 15000), "no video sample");
        // An access unit starting with its sequence parameter set: a keyframe a decoder can start on.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, sample.Take(5));
    }

    [Fact]
    public async Task A8_AppBackgroundStopsTheVideo_AppForegroundResumesIt()
    {
        var channel = await StreamAsync();
        Assert.True(_video.TryTake(out _, 15000), "no video sample");

        channel.send("{\"t\":\"app_background\"}");
        await Task.Delay(1000);  // samples already on their way
        while (_video.TryTake(out _)) { }
        Assert.False(_video.TryTake(out _, 2000), "video kept coming in the background");
        // The encoder keeps running in the background, so it is not taken for stalled.
        await Task.Delay(5000);
        Assert.DoesNotContain(_log.Lines, line => line.Contains("restarting capture"));

        channel.send("{\"t\":\"app_foreground\"}");
        Assert.True(_video.TryTake(out _, 15000), "video did not resume");
    }

    [Fact]
    public async Task A8_StreamStatsReportTheCapturedSize()
    {
        var channel = await StreamAsync();
        var stats = new BlockingCollection<JsonElement>();
        channel.onmessage += (_, _, data) =>
        {
            var message = JsonDocument.Parse(data).RootElement;
            if (message.GetProperty("t").GetString() == "stream_stats") stats.Add(message);
        };

        Assert.True(stats.TryTake(out var first, 15000), "no stream_stats");
        // No game window is found here, so the whole screen is captured.
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, new Size(first.GetProperty("width").GetInt32(), first.GetProperty("height").GetInt32()));
    }

    /// <summary>Starts the game, offers from the app in LAN mode and picks the game's PID, until connected.</summary>
    private async Task<RTCDataChannel> StreamAsync()
    {
        var pid = await new ProcessManager(_config, NullLogger<ProcessManager>.Instance).StartGameDirectAsync();
        _ws = _broker.Next();
        var channel = await _app.createDataChannel("input");
        _app.addTrack(new MediaStreamTrack(new List<VideoFormat> { new(VideoCodecsEnum.H264, 96) }, MediaStreamStatusEnum.RecvOnly));
        var offer = _app.createOffer(null);
        await _app.setLocalDescription(offer);
        _ws.Send("{\"type\":\"set_ice_mode\",\"mode\":\"lan\"}");
        _ws.Send(JsonSerializer.Serialize(new { type = "offer", sdp = new { type = "offer", offer.sdp } }));
        // Under Mono the game's process is named mono-sgen, so the agent finds no instance by name
        // and keeps the offer until the app picks one.
        _ws.Send($"{{\"type\":\"select_instance\",\"pid\":{pid}}}");
        string answer;
        while (!(answer = _ws.Receive()).StartsWith("{\"type\":\"answer\"")) { }
        var sdp = JsonDocument.Parse(answer).RootElement.GetProperty("sdp").GetProperty("sdp").GetString();
        _app.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp });
        // The answer holds the agent's host candidate, which the app dials as the offerer.
        for (var i = 0; i < 50 && _app.connectionState != RTCPeerConnectionState.connected; i++) await Task.Delay(100);
        Assert.Equal(RTCPeerConnectionState.connected, _app.connectionState);
        return channel;
    }
}
