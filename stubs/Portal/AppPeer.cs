// Stand-in for the remote app's streaming side, driven from the portal console with the stand-in peer
// connection (stubs/SIPSorcery): answers the agent's offers, makes its own offer on "/offer", trades
// ICE candidates, sends data-channel messages ("/dc <json>"), answers the agent's pings, and saves the
// received video (H.264 Annex-B) to <outDir>/video.h264 and the audio samples to <outDir>/audio.raw.
using System.Net;
using System.Text.Json;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

public sealed class AppPeer(Func<string, Task> sendToAgent, Func<string?> turnUrl, string outDir)
{
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _dc;
    private bool _remoteSet;
    // The agent's candidates can overtake its offer, so they wait for the session's remote description.
    private readonly List<RTCIceCandidateInit> _earlyIce = [];
    private long _videoFrames, _videoBytes, _audioFrames, _audioBytes;

    public async Task OnAgentMessageAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Offers and answers carry "type"; the agent's candidates carry "t".
        var type = root.TryGetProperty("type", out var t) || root.TryGetProperty("t", out t) ? t.GetString() : null;
        switch (type)
        {
            case "offer":
            {
                var offer = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = ReadSdp(root) };
                // A connected peer takes a renegotiation of the same session; anything else starts over.
                if (_pc is not { connectionState: RTCPeerConnectionState.connected } || _pc.setRemoteDescription(offer) != SetDescriptionResultEnum.OK)
                {
                    NewPeer();
                    if (_pc!.setRemoteDescription(offer) != SetDescriptionResultEnum.OK)
                    {
                        Console.WriteLine("app: the agent's offer was refused");
                        return;
                    }
                }
                ApplyEarlyIce();
                var answer = _pc.createAnswer(null);
                await _pc.setLocalDescription(answer);
                // The app opens its own input channel, which the agent serves in its ondatachannel handler.
                Watch(_dc = await _pc.createDataChannel("input"));
                Console.WriteLine("app: answering the agent's offer");
                await SendDescriptionAsync(answer);
                break;
            }
            case "answer" when _pc is not null:
                Console.WriteLine($"app: agent's answer {_pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = ReadSdp(root) })}");
                ApplyEarlyIce();
                break;
            case "ice" when root.TryGetProperty("candidate", out var c):
                var candidate = new RTCIceCandidateInit
                {
                    candidate = c.GetProperty("candidate").GetString(),
                    sdpMid = c.TryGetProperty("sdpMid", out var mid) ? mid.GetString() : "0",
                    sdpMLineIndex = c.TryGetProperty("sdpMLineIndex", out var idx) ? idx.GetUInt16() : (ushort)0,
                };
                if (_pc is null || !_remoteSet || _pc.connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                    _earlyIce.Add(candidate);
                else
                    _pc.addIceCandidate(candidate);
                break;
        }
    }

    /// <summary>Takes console lines starting with "/"; false for the others, which go to the agent raw.</summary>
    public async Task<bool> OnCommandAsync(string line)
    {
        if (!line.StartsWith('/'))
            return false;
        var (command, arg) = line.IndexOf(' ') is var sp and > 0 ? (line[..sp], line[(sp + 1)..]) : (line, "");
        switch (command)
        {
            case "/offer":
                NewPeer(keepEarlyIce: false);
                // The app opens the input channel when it is the offerer.
                Watch(_dc = await _pc!.createDataChannel("input"));
                var offer = _pc.createOffer(null);
                await _pc.setLocalDescription(offer);
                Console.WriteLine("app: offer sent");
                await SendDescriptionAsync(offer);
                break;
            case "/dc" when _dc is null:
                Console.WriteLine("app: no data channel yet");
                break;
            case "/dc":
                _dc.send(arg);
                break;
            case "/stats":
                Console.WriteLine($"app: {_pc?.connectionState.ToString() ?? "no peer"}, video {_videoFrames} frames {_videoBytes} bytes, audio {_audioFrames} samples {_audioBytes} bytes");
                break;
            default:
                Console.WriteLine("app: commands are /offer, /dc <json>, /stats");
                break;
        }
        return true;
    }

    private void ApplyEarlyIce()
    {
        _remoteSet = true;
        foreach (var c in _earlyIce)
            _pc!.addIceCandidate(c);
        _earlyIce.Clear();
    }

    /// <summary>Replaces the peer; an offer the app makes drops candidates kept for an earlier one.</summary>
    private void NewPeer(bool keepEarlyIce = true)
    {
        _pc?.close();
        _dc = null;
        _remoteSet = false;
        if (!keepEarlyIce)
            _earlyIce.Clear();
        _videoFrames = _videoBytes = _audioFrames = _audioBytes = 0;
        Directory.CreateDirectory(outDir);
        var videoPath = Path.Combine(outDir, "video.h264");
        var audioPath = Path.Combine(outDir, "audio.raw");
        File.Delete(videoPath);
        File.Delete(audioPath);

        var turn = turnUrl();
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = turn is null ? [] : [new RTCIceServer { urls = turn }],
            X_BindAddress = IPAddress.Loopback,
        });
        _pc = pc;
        pc.addTrack(new MediaStreamTrack(new List<VideoFormat> { new(VideoCodecsEnum.H264, 96) }, MediaStreamStatusEnum.RecvOnly));
        pc.addTrack(new MediaStreamTrack(new List<AudioFormat> { new(AudioCodecsEnum.OPUS, 111, 48000, 2), new(AudioCodecsEnum.PCMU, 0, 8000) }, MediaStreamStatusEnum.RecvOnly));
        pc.onicecandidate += c => _ = sendToAgent(JsonSerializer.Serialize(new
        {
            type = "ice",
            candidate = new { candidate = c.candidate, sdpMid = "0", sdpMLineIndex = 0 },
        }));
        pc.onconnectionstatechange += s => Console.WriteLine($"app: peer {s}");
        pc.ondatachannel += dc =>
        {
            Console.WriteLine($"app: data channel '{dc.label}' opened by the agent");
            Watch(dc);
            _dc ??= dc;
        };
        pc.OnVideoFrameReceived += (_, _, frame) =>
        {
            File.AppendAllBytes(videoPath, frame);
            _videoBytes += frame.Length;
            if (++_videoFrames % 100 == 0)
                Console.WriteLine($"app: {_videoFrames} video frames ({_videoBytes} bytes) in {videoPath}");
        };
        pc.OnAudioFrameReceived += (_, _, sample) =>
        {
            File.AppendAllBytes(audioPath, sample);
            _audioBytes += sample.Length;
            _audioFrames++;
        };
    }

    private void Watch(RTCDataChannel dc)
    {
        dc.onclose += () => Console.WriteLine($"app: data channel '{dc.label}' closed");
        dc.onmessage += (_, _, data) =>
        {
            var text = System.Text.Encoding.UTF8.GetString(data);
            // Answering pings as the app does lets the agent measure the round trip.
            try
            {
                using var msg = JsonDocument.Parse(text);
                if (msg.RootElement.GetProperty("t").GetString() == "ping")
                {
                    dc.send(JsonSerializer.Serialize(new { t = "pong", ts = msg.RootElement.GetProperty("ts").GetInt64() }));
                    return;
                }
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            Console.WriteLine($"app: dc < {text}");
        };
    }

    private Task SendDescriptionAsync(RTCSessionDescriptionInit desc) =>
        sendToAgent(JsonSerializer.Serialize(new { type = desc.type.ToString(), sdp = new { type = desc.type.ToString(), desc.sdp } }));

    // The agent's form: {"type":..., "sdp":{"type":..., "sdp":"..."}}.
    private static string ReadSdp(JsonElement root) =>
        root.GetProperty("sdp") is { ValueKind: JsonValueKind.Object } inner ? inner.GetProperty("sdp").GetString() ?? "" : root.GetProperty("sdp").GetString() ?? "";
}
