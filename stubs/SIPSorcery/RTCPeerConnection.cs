// Stand-in for SIPSorcery.Net.RTCPeerConnection (not served). A plain peer connection with no DTLS,
// SRTP or SCTP: real SDP text (video, audio and data sections, ICE credentials, candidate lines), a
// host candidate on the bind address (a TCP listener), a relay candidate from a turn: server (the
// portal's relay, see stubs/Portal/Relay.cs), and one length-prefixed TCP link to the other stand-in
// peer carrying data-channel messages, video and audio samples and receiver reports. The offerer
// (ICE controlling side) dials the remote candidates; the answerer accepts. Connection states
// follow that link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTCPeerConnection : IDisposable
{
    // Link frame types: [4-byte big-endian length of type+payload][type][payload].
    private const byte Hello = 1, DcOpen = 2, DcMessage = 3, Video = 4, Audio = 5, Report = 6, Bye = 7;
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);

    private readonly object _sync = new object();
    private readonly IPAddress _bindAddress;
    private readonly TcpListener _listener;
    private readonly string _turnHost;
    private readonly int _turnPort;
    private readonly string _ufrag = RandomToken(8);
    private readonly string _pwd = RandomToken(24);
    private readonly ulong _sessionId = (ulong)DateTime.UtcNow.Ticks;
    private readonly List<MediaStreamTrack> _tracks = new List<MediaStreamTrack>();
    private readonly List<RTCDataChannel> _channels = new List<RTCDataChannel>();
    private readonly List<RTCDataChannel> _unannounced = new List<RTCDataChannel>();
    private readonly List<string> _localCandidates = new List<string>();
    private readonly List<IPEndPoint> _remoteCandidates = new List<IPEndPoint>();
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly Stats[] _received = { new Stats(), new Stats() };   // video, audio
    private int _videoSeq, _audioSeq;
    private int _sdpVersion;
    private bool _localSet, _checking, _controlling, _closed;
    private ushort _nextChannelId;
    private string _remoteUfrag;
    private List<RemoteSection> _remoteSections;
    private TcpClient _relayControl;
    private Link _link;

    public RTCPeerConnection(RTCConfiguration configuration)
    {
        var bind = configuration?.X_BindAddress;
        // An unset or Any bind address becomes loopback in this stub, so it is reachable only from
        // this host; SIPSorcery listens on all interfaces for it.
        _bindAddress = bind == null || bind.Equals(IPAddress.Any) ? IPAddress.Loopback : bind;
        _listener = new TcpListener(_bindAddress, 0);
        _listener.Start();
        var host = (IPEndPoint)_listener.LocalEndpoint;
        // The only host candidate here is a passive TCP one; SIPSorcery gathers UDP host
        // candidates.
        _localCandidates.Add($"candidate:1 1 tcp 2130706431 {host.Address} {host.Port} typ host tcptype passive");
        _ = AcceptLoopAsync();
        // Only the first turn: server is used; stun: entries have no meaning on a loopback-only link.
        var turn = configuration?.iceServers?.FirstOrDefault(s => s.urls != null && s.urls.StartsWith("turn:", StringComparison.OrdinalIgnoreCase));
        if (turn != null)
        {
            string hostPort = turn.urls.Substring(5).Split('?')[0];
            int colon = hostPort.LastIndexOf(':');
            _turnHost = colon < 0 ? hostPort : hostPort.Substring(0, colon);
            _turnPort = colon < 0 ? 3478 : int.Parse(hostPort.Substring(colon + 1));
        }
    }

    public event Action<RTCIceCandidate> onicecandidate;
    public event Action<RTCPeerConnectionState> onconnectionstatechange;
    public event Action<RTCDataChannel> ondatachannel;
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport;
    /// <summary>One received video sample (an encoded access unit) with its duration in RTP units.</summary>
    public event Action<IPEndPoint, uint, byte[]> OnVideoFrameReceived;
    public event Action<IPEndPoint, uint, byte[]> OnAudioFrameReceived;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public void addTrack(MediaStreamTrack track)
    {
        lock (_sync) _tracks.Add(track);
    }

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var channel = new RTCDataChannel(this, label);
        Link link;
        lock (_sync)
        {
            _channels.Add(channel);
            link = _link;
            if (link == null) _unannounced.Add(channel);
            else AssignId(channel);
        }
        if (link != null) link.Send(DcOpen, ChannelFrame(channel.id, Encoding.UTF8.GetBytes(label)));
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions options)
    {
        lock (_sync)
        {
            var sections = _tracks.Select(t => (t.Kind, (RemoteSection)null)).ToList();
            if (_channels.Count > 0) sections.Add((SDPMediaTypesEnum.application, null));
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = BuildSdp(sections) };
        }
    }

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options)
    {
        lock (_sync)
        {
            if (_remoteSections == null) throw new InvalidOperationException("createAnswer needs a remote offer.");
            var sections = _remoteSections.Select(r => (r.Kind, r)).ToList();
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BuildSdp(sections) };
        }
    }

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        bool gather;
        lock (_sync)
        {
            // The role is fixed by the first negotiation; later offers (renegotiation) keep the link.
            if (!_localSet) _controlling = description.type == RTCSdpType.offer;
            gather = !_localSet;
            _localSet = true;
        }
        if (gather) _ = Task.Run(GatherAsync);
        StartChecks();
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        var sections = new List<RemoteSection>();
        string ufrag = null;
        var candidates = new List<IPEndPoint>();
        foreach (var raw in (description?.sdp ?? "").Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("m="))
            {
                var parts = line.Substring(2).Split(' ');
                if (!Enum.TryParse(parts[0], out SDPMediaTypesEnum kind)) return SetDescriptionResultEnum.Error;
                sections.Add(new RemoteSection { Kind = kind, Rejected = parts.Length > 1 && parts[1] == "0" });
            }
            else if (line.StartsWith("a=ice-ufrag:")) ufrag = line.Substring(12);
            else if (line.StartsWith("a=rtpmap:") && sections.Count > 0) sections[sections.Count - 1].RtpMaps.Add(line.Substring(9));
            else if (line.StartsWith("a=candidate:") && ParseCandidate(line.Substring(2)) is IPEndPoint ep) candidates.Add(ep);
        }
        if (ufrag == null || sections.Count == 0) return SetDescriptionResultEnum.Error;
        lock (_sync)
        {
            if (_remoteUfrag != null && _remoteUfrag != ufrag && _link != null) return SetDescriptionResultEnum.Error;
            _remoteUfrag = ufrag;
            _remoteSections = sections;
            foreach (var ep in candidates) if (!_remoteCandidates.Contains(ep)) _remoteCandidates.Add(ep);
        }
        StartChecks();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        if (!(ParseCandidate(candidate?.candidate) is IPEndPoint ep)) return;
        lock (_sync)
        {
            if (!_remoteCandidates.Contains(ep)) _remoteCandidates.Add(ep);
        }
        StartChecks();
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample) =>
        _link?.Send(Video, MediaFrame((uint)Interlocked.Increment(ref _videoSeq), durationRtpUnits, sample));

    public void SendAudio(uint durationRtpUnits, byte[] sample) =>
        _link?.Send(Audio, MediaFrame((uint)Interlocked.Increment(ref _audioSeq), durationRtpUnits, sample));

    internal void SendDataChannel(ushort id, byte[] data) => _link?.Send(DcMessage, ChannelFrame(id, data));

    public void close()
    {
        Link link;
        RTCDataChannel[] channels;
        lock (_sync)
        {
            if (_closed) return;
            _closed = true;
            link = _link;
            _link = null;
            channels = _channels.ToArray();
        }
        link?.Send(Bye, new byte[0]);
        link?.Close();
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        try { _relayControl?.Close(); } catch { }
        SetState(RTCPeerConnectionState.closed);
        foreach (var c in channels) c.Close();
    }

    public void Dispose() => close();

    private string BuildSdp(List<(SDPMediaTypesEnum Kind, RemoteSection Remote)> sections)
    {
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append($"o=- {_sessionId} {++_sdpVersion} IN IP4 {_bindAddress}\r\n");
        sb.Append("s=-\r\nt=0 0\r\n");
        sb.Append("a=group:BUNDLE ").Append(string.Join(" ", Enumerable.Range(0, sections.Count))).Append("\r\n");
        for (int i = 0; i < sections.Count; i++)
        {
            var (kind, remote) = sections[i];
            var track = _tracks.FirstOrDefault(t => t.Kind == kind);
            // Answer formats keep the offer's payload type numbers for the codecs both sides have.
            var formats = new List<(int Pt, string Map, string Fmtp)>();
            if (track?.VideoFormats != null)
                formats.AddRange(track.VideoFormats.Select(f => (f.FormatID, $"{f.FormatName}/{f.ClockRate}", f.Parameters)));
            if (track?.AudioFormats != null)
                formats.AddRange(track.AudioFormats.Select(f => (f.FormatID, $"{f.FormatName}/{f.ClockRate}" + (f.ChannelCount > 1 ? $"/{f.ChannelCount}" : ""), f.Parameters)));
            if (remote != null)
            {
                formats = remote.RtpMaps.Select(m => m.Split(new[] { ' ' }, 2))
                    .Select(m => (Pt: int.Parse(m[0]), Map: m[1], Local: formats.FirstOrDefault(f => string.Equals(f.Map.Split('/')[0], m[1].Split('/')[0], StringComparison.OrdinalIgnoreCase))))
                    .Where(m => m.Local.Map != null).Select(m => (m.Pt, m.Map, m.Local.Fmtp)).ToList();
            }
            bool rejected = remote?.Rejected == true || (kind != SDPMediaTypesEnum.application && formats.Count == 0);
            string mport = rejected ? "0" : port.ToString();
            // Media lines use TCP profiles and carry no DTLS fingerprint or setup attribute,
            // unlike SIPSorcery, which writes UDP/TLS/RTP/SAVP and UDP/DTLS/SCTP sections with a
            // fingerprint.
            if (kind == SDPMediaTypesEnum.application) sb.Append($"m=application {mport} TCP webrtc-datachannel\r\n");
            else sb.Append($"m={kind} {mport} TCP/RTP/AVP {(formats.Count == 0 ? "0" : string.Join(" ", formats.Select(f => f.Pt)))}\r\n");
            sb.Append($"c=IN IP4 {_bindAddress}\r\n");
            sb.Append($"a=ice-ufrag:{_ufrag}\r\na=ice-pwd:{_pwd}\r\n");
            sb.Append($"a=mid:{i}\r\n");
            if (kind != SDPMediaTypesEnum.application)
            {
                string dir = rejected ? "inactive" : track.StreamStatus switch
                {
                    MediaStreamStatusEnum.SendOnly => "sendonly",
                    MediaStreamStatusEnum.RecvOnly => "recvonly",
                    MediaStreamStatusEnum.Inactive => "inactive",
                    _ => "sendrecv",
                };
                sb.Append($"a={dir}\r\n");
                foreach (var f in formats)
                {
                    sb.Append($"a=rtpmap:{f.Pt} {f.Map}\r\n");
                    if (!string.IsNullOrEmpty(f.Fmtp)) sb.Append($"a=fmtp:{f.Pt} {f.Fmtp}\r\n");
                }
            }
            foreach (var c in _localCandidates) sb.Append($"a={c}\r\n");
        }
        return sb.ToString();
    }

    private async Task GatherAsync()
    {
        string[] host;
        lock (_sync) host = _localCandidates.ToArray();
        foreach (var c in host) onicecandidate?.Invoke(new RTCIceCandidate(c));
        if (_turnHost == null) return;
        try
        {
            // Relay allocation: "allocate\n" -> "relay <ip> <port>\n"; then "connect <id>\n" for each
            // peer that dials the relayed address, answered by a new connection saying "bind <id>\n".
            var control = new TcpClient();
            // The turn: server is reached over TCP with plain text lines, not with the STUN/TURN
            // messages SIPSorcery sends.
            await control.ConnectAsync(_turnHost, _turnPort);
            _relayControl = control;
            var stream = control.GetStream();
            await WriteLineAsync(stream, "allocate");
            var reply = (await ReadLineAsync(stream))?.Split(' ');
            if (reply == null || reply.Length != 3 || reply[0] != "relay") throw new IOException("relay refused the allocation");
            var local = (IPEndPoint)control.Client.LocalEndPoint;
            var raddr = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
            AddLocalCandidate($"candidate:2 1 tcp 16777215 {reply[1]} {reply[2]} typ relay raddr {raddr} rport {local.Port} tcptype passive");
            while (!_cts.IsCancellationRequested)
            {
                var line = await ReadLineAsync(stream);
                if (line == null) break;
                if (!line.StartsWith("connect ")) continue;
                var data = new TcpClient();
                await data.ConnectAsync(_turnHost, _turnPort);
                await WriteLineAsync(data.GetStream(), "bind " + line.Substring(8));
                _ = AcceptLinkAsync(data);
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Log.Logger.LogWarning("Relay {Host}:{Port} unavailable: {Message}", _turnHost, _turnPort, ex.Message);
        }
        catch { }
    }

    private void AddLocalCandidate(string candidate)
    {
        lock (_sync) _localCandidates.Add(candidate);
        onicecandidate?.Invoke(new RTCIceCandidate(candidate));
    }

    /// <summary>Starts connectivity checks once both descriptions are known: the controlling side
    /// dials, the other waits for a hello. No link within 15 s means failed.</summary>
    private void StartChecks()
    {
        lock (_sync)
        {
            if (_checking || !_localSet || _remoteUfrag == null || connectionState != RTCPeerConnectionState.@new) return;
            _checking = true;
        }
        SetState(RTCPeerConnectionState.connecting);
        if (_controlling) _ = DialLoopAsync();
        _ = Task.Delay(CheckTimeout, _cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled && connectionState == RTCPeerConnectionState.connecting)
            {
                Log.Logger.LogWarning("No link to the remote peer within {Seconds} s", CheckTimeout.TotalSeconds);
                SetState(RTCPeerConnectionState.failed);
            }
        });
    }

    /// <summary>Tries the remote candidates in the order they came until one answers the hello; after a
    /// dropped link it starts over, which is how the controlling side recovers.</summary>
    private async Task DialLoopAsync()
    {
        var tried = new HashSet<IPEndPoint>();
        while (!_cts.IsCancellationRequested && connectionState != RTCPeerConnectionState.failed)
        {
            IPEndPoint next;
            lock (_sync)
            {
                if (_link != null) return;
                next = _remoteCandidates.FirstOrDefault(c => !tried.Contains(c));
            }
            if (next == null)
            {
                if (connectionState == RTCPeerConnectionState.disconnected) tried.Clear();
                await Task.Delay(200);
                continue;
            }
            tried.Add(next);
            var client = new TcpClient();
            try
            {
                var connect = client.ConnectAsync(next.Address, next.Port);
                if (await Task.WhenAny(connect, Task.Delay(3000)) != connect) throw new TimeoutException();
                await connect;
                var stream = client.GetStream();
                await WriteFrameAsync(stream, Hello, Encoding.UTF8.GetBytes($"{_remoteUfrag}:{_ufrag}"));
                var reply = await ReadFrameAsync(stream, 3000);
                if (reply.Type != Hello || Encoding.UTF8.GetString(reply.Payload) != $"{_ufrag}:{_remoteUfrag}") throw new IOException("bad hello");
                if (SetLink(client)) return;
            }
            catch (Exception ex)
            {
                Log.Logger.LogDebug("Candidate {Ep} not reachable: {Message}", next, ex.Message);
            }
            client.Close();
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = AcceptLinkAsync(client);
        }
    }

    /// <summary>Answers a dialing peer's hello ("ourUfrag:theirUfrag") and takes the link.</summary>
    private async Task AcceptLinkAsync(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var hello = await ReadFrameAsync(stream, 5000);
            var names = hello.Type == Hello ? Encoding.UTF8.GetString(hello.Payload).Split(':') : null;
            if (names?.Length == 2 && names[0] == _ufrag && (_remoteUfrag == null || names[1] == _remoteUfrag) && _link == null)
            {
                await WriteFrameAsync(stream, Hello, Encoding.UTF8.GetBytes($"{names[1]}:{_ufrag}"));
                if (SetLink(client)) return;
            }
        }
        catch { }
        client.Close();
    }

    private bool SetLink(TcpClient client)
    {
        var link = new Link(client);
        List<RTCDataChannel> announce;
        lock (_sync)
        {
            if (_link != null || _closed) return false;
            announce = _unannounced.ToList();
            _unannounced.Clear();
            foreach (var c in announce) AssignId(c);
            _link = link;
        }
        Log.Logger.LogInformation("Peer link up with {Remote}", link.Remote);
        foreach (var c in announce) link.Send(DcOpen, ChannelFrame(c.id, Encoding.UTF8.GetBytes(c.label)));
        SetState(RTCPeerConnectionState.connected);
        _ = ReadLoopAsync(link);
        _ = ReportLoopAsync(link);
        return true;
    }

    // The offerer's channels get even ids and the answerer's odd ones, so both sides can open channels.
    private void AssignId(RTCDataChannel channel)
    {
        channel.id = (ushort)(_nextChannelId * 2 + (_controlling ? 0 : 1));
        _nextChannelId++;
    }

    private async Task ReadLoopAsync(Link link)
    {
        try
        {
            while (true)
            {
                var (type, payload) = await ReadFrameAsync(link.Stream, Timeout.Infinite);
                switch (type)
                {
                    case DcOpen:
                    {
                        var channel = new RTCDataChannel(this, Encoding.UTF8.GetString(payload, 2, payload.Length - 2)) { id = ReadUShort(payload) };
                        lock (_sync) _channels.Add(channel);
                        ondatachannel?.Invoke(channel);
                        break;
                    }
                    case DcMessage:
                    {
                        ushort id = ReadUShort(payload);
                        RTCDataChannel channel;
                        lock (_sync) channel = _channels.FirstOrDefault(c => c.id == id);
                        channel?.Receive(Tail(payload, 2));
                        break;
                    }
                    case Video:
                    case Audio:
                    {
                        uint seq = ReadUInt(payload, 0), duration = ReadUInt(payload, 4);
                        byte[] sample = Tail(payload, 8);
                        _received[type == Video ? 0 : 1].Add(seq);
                        (type == Video ? OnVideoFrameReceived : OnAudioFrameReceived)?.Invoke(link.Remote, duration, sample);
                        break;
                    }
                    case Report:
                    {
                        var rr = new RTCPReceiverReport();
                        // Only the media kind, fraction lost and cumulative lost travel in this
                        // stub's report; the SSRC, jitter and sequence fields of the reception
                        // report keep their defaults, unlike a real RTCP receiver report.
                        rr.ReceptionReports.Add(new ReceptionReportSample { FractionLost = payload[1], PacketsLost = (int)ReadUInt(payload, 2) });
                        OnReceiveReport?.Invoke(link.Remote, (SDPMediaTypesEnum)payload[0], new RTCPCompoundPacket { ReceiverReport = rr });
                        break;
                    }
                    case Bye:
                        close();
                        return;
                }
            }
        }
        catch (Exception ex) when (!(ex is EndOfStreamException || ex is IOException || ex is ObjectDisposedException || ex is SocketException))
        {
            Log.Logger.LogWarning(ex, "Peer link handler failed");
        }
        catch { }
        link.Close();
        lock (_sync)
        {
            if (_link != link) return;
            _link = null;
        }
        Log.Logger.LogWarning("Peer link with {Remote} dropped", link.Remote);
        SetState(RTCPeerConnectionState.disconnected);
        if (_controlling) _ = DialLoopAsync();
    }

    /// <summary>Once a second, reports to the sender what was lost of the media received since the
    /// last report, computed from the sample sequence numbers.</summary>
    private async Task ReportLoopAsync(Link link)
    {
        while (_link == link)
        {
            await Task.Delay(1000);
            for (int i = 0; i < 2; i++)
            {
                var (expected, lost, total) = _received[i].TakeInterval();
                if (expected == 0) continue;
                byte fraction = (byte)Math.Min(255, lost * 256 / expected);
                var payload = new byte[6];
                payload[0] = (byte)(i == 0 ? SDPMediaTypesEnum.video : SDPMediaTypesEnum.audio);
                payload[1] = fraction;
                WriteUInt(payload, 2, (uint)total);
                link.Send(Report, payload);
            }
        }
    }

    private void SetState(RTCPeerConnectionState state)
    {
        lock (_sync)
        {
            if (connectionState == state || connectionState == RTCPeerConnectionState.closed) return;
            connectionState = state;
        }
        Log.Logger.LogInformation("Peer connection state {State}", state);
        onconnectionstatechange?.Invoke(state);
    }

    /// <summary>Reads the address and port of "candidate:f c tcp prio ADDRESS PORT typ ...".</summary>
    private static IPEndPoint ParseCandidate(string candidate)
    {
        var parts = candidate?.Trim().Split(' ');
        if (parts == null || parts.Length < 8 || !IPAddress.TryParse(parts[4], out var ip) || !int.TryParse(parts[5], out var port)) return null;
        return new IPEndPoint(ip, port);
    }

    private static string RandomToken(int length)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var bytes = new byte[length];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
    }

    private static byte[] ChannelFrame(ushort id, byte[] data)
    {
        var payload = new byte[2 + data.Length];
        payload[0] = (byte)(id >> 8);
        payload[1] = (byte)id;
        Buffer.BlockCopy(data, 0, payload, 2, data.Length);
        return payload;
    }

    private static byte[] MediaFrame(uint seq, uint duration, byte[] sample)
    {
        var payload = new byte[8 + sample.Length];
        WriteUInt(payload, 0, seq);
        WriteUInt(payload, 4, duration);
        Buffer.BlockCopy(sample, 0, payload, 8, sample.Length);
        return payload;
    }

    private static byte[] Tail(byte[] b, int from)
    {
        var tail = new byte[b.Length - from];
        Buffer.BlockCopy(b, from, tail, 0, tail.Length);
        return tail;
    }

    private static ushort ReadUShort(byte[] b) => (ushort)(b[0] << 8 | b[1]);
    private static uint ReadUInt(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    private static void WriteUInt(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    private static byte[] Frame(byte type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        WriteUInt(frame, 0, (uint)(1 + payload.Length));
        frame[4] = type;
        Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
        return frame;
    }

    private static Task WriteFrameAsync(Stream stream, byte type, byte[] payload)
    {
        var frame = Frame(type, payload);
        return stream.WriteAsync(frame, 0, frame.Length);
    }

    /// <summary>Reads one frame; a finite timeout throws TimeoutException and the caller closes
    /// the connection, which ends the pending read.</summary>
    private static async Task<(byte Type, byte[] Payload)> ReadFrameAsync(Stream stream, int timeoutMs)
    {
        var read = ReadFrameAsync(stream);
        if (timeoutMs != Timeout.Infinite && await Task.WhenAny(read, Task.Delay(timeoutMs)) != read) throw new TimeoutException();
        return await read;
    }

    private static async Task<(byte Type, byte[] Payload)> ReadFrameAsync(Stream stream)
    {
        var header = await ReadExactAsync(stream, 4);
        int length = (int)ReadUInt(header, 0);
        if (length < 1 || length > 64 * 1024 * 1024) throw new IOException("bad frame length " + length);
        var body = await ReadExactAsync(stream, length);
        return (body[0], Tail(body, 1));
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = await stream.ReadAsync(buffer, read, count - read);
            if (n == 0) throw new EndOfStreamException();
            read += n;
        }
        return buffer;
    }

    private static async Task WriteLineAsync(Stream stream, string line)
    {
        var bytes = Encoding.ASCII.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, 0, bytes.Length);
    }

    // Byte by byte, so nothing after the line is consumed from the stream.
    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one, 0, 1) == 1)
        {
            if (one[0] == '\n') return sb.ToString();
            sb.Append((char)one[0]);
        }
        return null;
    }

    private sealed class RemoteSection
    {
        public SDPMediaTypesEnum Kind;
        public bool Rejected;
        public List<string> RtpMaps = new List<string>();
    }

    /// <summary>The link's TCP connection; writes are serialised so frames never interleave.</summary>
    private sealed class Link
    {
        private readonly TcpClient _client;

        public Link(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            Stream = client.GetStream();
            Remote = (IPEndPoint)client.Client.RemoteEndPoint;
        }

        public NetworkStream Stream { get; }
        public IPEndPoint Remote { get; }

        public void Send(byte type, byte[] payload)
        {
            var frame = Frame(type, payload);
            try
            {
                lock (this) Stream.Write(frame, 0, frame.Length);
            }
            catch { Close(); }   // the read loop then reports the drop
        }

        public void Close()
        {
            try { _client.Close(); } catch { }
        }
    }

    /// <summary>Received sequence numbers of one media kind, per report interval.</summary>
    private sealed class Stats
    {
        private uint _highest, _reportedHighest;
        private int _count, _total;

        public void Add(uint seq)
        {
            lock (this)
            {
                if (seq > _highest) _highest = seq;
                _count++;
                _total++;
            }
        }

        public (int Expected, int Lost, int TotalLost) TakeInterval()
        {
            lock (this)
            {
                int expected = (int)(_highest - _reportedHighest);
                int lost = Math.Max(0, expected - _count);
                _reportedHighest = _highest;
                _count = 0;
                return (expected, lost, (int)_highest - _total);
            }
        }
    }
}
