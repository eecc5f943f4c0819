// Stand-in for SIPSorcery.Net's WebRTC API types (not served): the configuration, SDP, ICE, track,
// data channel and RTCP report shapes the agent and the portal's app side use.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCSdpType { offer, answer }

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

public enum SDPMediaTypesEnum { audio, video, application }

public enum SetDescriptionResultEnum { OK, Error }

public enum DataChannelPayloadProtocols { WebRTC_String = 51 }

public class RTCIceServer
{
    /// <summary>One url: stun:host:port or turn:host:port.</summary>
    public string urls;
    public string username;
    public string credential;
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers;
    /// <summary>The address host candidates are gathered on; null or Any means loopback here.</summary>
    public IPAddress X_BindAddress;
}

public class RTCOfferOptions { }

public class RTCAnswerOptions { }

public class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp;
}

public class RTCIceCandidateInit
{
    public string candidate;
    public string sdpMid;
    public ushort sdpMLineIndex;
}

public class RTCIceCandidate
{
    internal RTCIceCandidate(string candidate) => this.candidate = candidate;

    /// <summary>"candidate:foundation component transport priority address port typ type ...".</summary>
    public string candidate { get; }
}

public class MediaStreamTrack
{
    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status)
    {
        Kind = SDPMediaTypesEnum.video;
        VideoFormats = formats;
        StreamStatus = status;
    }

    public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum status)
    {
        Kind = SDPMediaTypesEnum.audio;
        AudioFormats = formats;
        StreamStatus = status;
    }

    public SDPMediaTypesEnum Kind { get; }
    public List<VideoFormat> VideoFormats { get; }
    public List<AudioFormat> AudioFormats { get; }
    public MediaStreamStatusEnum StreamStatus { get; }
}

public class ReceptionReportSample
{
    /// <summary>Fraction of packets lost since the last report, in 1/256 units.</summary>
    public byte FractionLost { get; internal set; }
    public int PacketsLost { get; internal set; }
}

public class RTCPReceiverReport
{
    public List<ReceptionReportSample> ReceptionReports { get; } = new List<ReceptionReportSample>();
}

public class RTCPCompoundPacket
{
    public RTCPReceiverReport ReceiverReport { get; internal set; }
}

public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

public class RTCDataChannel
{
    private readonly RTCPeerConnection _pc;

    internal RTCDataChannel(RTCPeerConnection pc, string label)
    {
        _pc = pc;
        this.label = label;
    }

    /// <summary>Given when the channel is announced on the link (offerer even, answerer odd).</summary>
    public ushort id { get; internal set; }
    public string label { get; }

    public event OnDataChannelMessageDelegate onmessage;
    public event Action onclose;

    /// <summary>Sends a text message to the other peer; dropped while there is no link.</summary>
    public void send(string message) => _pc.SendDataChannel(id, Encoding.UTF8.GetBytes(message));

    internal void Receive(byte[] data) => onmessage?.Invoke(this, DataChannelPayloadProtocols.WebRTC_String, data);

    internal void Close() => onclose?.Invoke();
}
