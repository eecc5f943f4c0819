/*
 * Streams a game window to a remote client over WebRTC and turns the client's DataChannel messages
 * into local input. The session is either offerer (CreateAndSendOfferAsync, then
 * HandleAnswerAsync) or answerer (HandleOfferAsync); signalling JSON leaves through the
 * sendToClient callback and remote candidates arrive via HandleIceCandidateAsync. Both paths
 * locate the game window, prepare H.264 screen capture and loopback audio, and start media only
 * when the peer first reports connected. Background loops share the volatile stats fields to watch
 * the game, adapt bitrate, measure RTT and restart capture through the single-entry
 * RestartCaptureAsync. Endings are raised through OnSessionEnded and OnGameProcessLost;
 * DisposeAsync tears everything down.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace Agent;

/// <summary>
/// Manages one WebRTC session: video capture, audio loopback, and input datachannel.
/// </summary>
public sealed class StreamSession : IAsyncDisposable
{
    /// <summary>
    /// Supplies the game executable path, default video bitrate, audio codec, optional bind IP and
    /// the ForceToFocus switch that are read throughout the session.
    /// </summary>
    private readonly AgentConfiguration _config;
    private readonly ILogger<StreamSession> _logger;
    /// <summary>
    /// Kept so every helper built later (WindowManager, InputInjector, ScreenCapture, the audio
    /// source) gets its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Carries status messages, the SDP offer or answer and each local ICE candidate; stats, pings
    /// and player info go over the DataChannel instead.
    /// </summary>
    private readonly Func<string, Task> _sendToClient;   // delivers JSON to connected WS client

    /// <summary>
    /// Null until one of the handshake methods runs; HandleAnswerAsync and HandleIceCandidateAsync
    /// return early while it is null.
    /// </summary>
    private RTCPeerConnection _pc;
    /// <summary>
    /// Replaced by each RestartCaptureAsync, so event handlers read it through the field with ?.
    /// instead of holding on to one instance.
    /// </summary>
    private ScreenCapture _capture;
    /// <summary>
    /// Created once per handshake; its encoded samples reach the peer only while _audioEnabled is
    /// true.
    /// </summary>
    private IAudioSource _audioSource;
    /// <summary>
    /// Built with the window found at setup, which may be null, and retargeted through
    /// UpdateGameWindow by the window monitor and by instance switches.
    /// </summary>
    private InputInjector _inputInjector;
    /// <summary>
    /// Pending 30-second recovery timer started on a disconnected state; cancelling it means the
    /// connection came back or ended for good.
    /// </summary>
    private CancellationTokenSource _disconnectCts;
    /// <summary>
    /// Set once, on the first connected state, so a reconnect after a transient disconnect does not
    /// start capture or audio a second time. Also decides whether a failed connection or an empty
    /// instance list is reported as a failure to the client.
    /// </summary>
    private bool _captureStarted;

    // Volatile counters/timestamps accessed by QualityAdaptorAsync, SendPlayerInfo and RTCP callbacks
    private volatile byte _fractionLost;  // 0-255: fraction of RTP packets lost, from RTCP receiver reports
    /// <summary>
    /// Incremented atomically from the encoded-sample handler; the count only gates the frame-gap
    /// warning and the periodic progress log.
    /// </summary>
    private int _encodedFrameCount;       // frames sent to SendVideo

    // SW encoder fallback: set when zero encoded frames are detected after capture start
    // (in QualityAdaptorAsync).
    private bool _hardwareEncoderFailed;
    /// <summary>
    /// File name of GameExecutable without its extension; stays null when no executable is
    /// configured, and then none of the background loops are started.
    /// </summary>
    private string _gameProcessName;
    /// <summary>
    /// Null means capture fell back to the full screen; otherwise its ClientBounds are the capture
    /// rectangle and the reference for detecting window moves.
    /// </summary>
    private GameWindowInfo _gameWindowInfo;
    /// <summary>
    /// Zero means windows and processes are looked up by process name; a positive PID pins every
    /// lookup to that one instance.
    /// </summary>
    private int _selectedPid;
    /// <summary>
    /// The H.264 format taken from the first video source; every restarted source is pinned to it
    /// so restarts keep encoding the format chosen at setup.
    /// </summary>
    private VideoFormat _h264Format;
    /// <summary>
    /// Whichever channel was assigned last, from createDataChannel or ondatachannel; stats, pings,
    /// player info and instance lists are sent on it.
    /// </summary>
    private RTCDataChannel _inputChannel;
    /// <summary>
    /// Bitrate the encoder was last told to use, in kbps; set at setup, by set_max_bitrate messages
    /// and by the quality adaptor.
    /// </summary>
    private int _currentBitrateKbps;
    private bool _lanMode;          // bind local IP + public ICE candidates only
    /// <summary>
    /// Set by app_background and by game-loss detection, cleared by app_foreground; while true,
    /// encoded frames are dropped before SendVideo.
    /// </summary>
    private volatile bool _videoPaused;
    /// <summary>
    /// Last round-trip time in milliseconds computed from a pong; zero until the first pong with a
    /// ts arrives.
    /// </summary>
    private volatile int _rttMs;
    /// <summary>
    /// Reported as fps in both stream_stats and player_info.
    /// </summary>
    private int _currentFps = 30;
    private volatile int _currentLevelIdx;
    /// <summary>
    /// Bounds the current ScreenCapture actually uses; reported as width and height, and used as
    /// the restart rectangle when no window is cached.
    /// </summary>
    private Rectangle _captureRect;
    private int _cleanTickCount;

    /// <summary>
    /// Matches bracketed fields in the game window title. The negative lookbehind stops the Level
    /// group from matching the Level inside Master Level. For the title Name: [Hero] Level: [350]
    /// Master Level: [20] Resets: [5] the four groups are Hero, 350, 20 and 5.
    /// </summary>
    private static readonly Regex PlayerInfoRegex = new Regex(
        @"Name:\s*\[([^\]]+)\].*?(?<![Mm]aster )Level:\s*\[(\d+)\].*?Master Level:\s*\[(\d+)\].*?Resets:\s*\[(\d+)\]",
        RegexOptions.Compiled);

    // Replaced on every capture restart.
    private CancellationTokenSource _captureCts = new CancellationTokenSource();

    /// <summary>
    /// Cancels the window, player-info, quality and ping loops, and the server-connection check,
    /// together; replaced by each handshake that starts them.
    /// </summary>
    private CancellationTokenSource _monitorCts = new CancellationTokenSource();
    /// <summary>
    /// Loop tasks are kept so DisposeAsync can wait briefly for them; they remain completed tasks
    /// when their loop is never started.
    /// </summary>
    private Task _monitorWindowTask = Task.CompletedTask;
    private Task _playerInfoTask = Task.CompletedTask;
    private Task _iceKeepaliveTask = Task.CompletedTask;
    private const int CaptureRestartCooldownMs = 5_000;  // min interval between capture restarts
    /// <summary>
    /// Time the current capture was started; MinValue until the first start, which keeps the
    /// zero-frame check in QualityAdaptorAsync idle.
    /// </summary>
    private DateTime _captureStartedAt = DateTime.MinValue;
    private DateTime _lastZeroFramesFallbackAt = DateTime.MinValue;  // cooldown: max 1 retry per 15 s
    private Task _qualityAdaptorTask = Task.CompletedTask;
    private Task _pingTask = Task.CompletedTask;
    /// <summary>
    /// Cleared by audio_toggle; while false, encoded audio samples are discarded instead of sent.
    /// </summary>
    private bool _audioEnabled = true;
    /// <summary>
    /// Reset by each handshake; drives the elapsed seconds in ICE logs and the 30-second window in
    /// which capture restarts are rate-limited.
    /// </summary>
    private DateTime _sessionStartTime = DateTime.UtcNow;
    /// <summary>
    /// MinValue lets the first capture restart pass the cooldown check, since the elapsed
    /// milliseconds since MinValue are enormous.
    /// </summary>
    private DateTime _lastCaptureRestartTime = DateTime.MinValue;
    /// <summary>
    /// Time of the last encoded frame; MinValue means no frame since the current capture started,
    /// which QualityAdaptorAsync reads as a possibly silent encoder.
    /// </summary>
    private DateTime _lastEncodedFrameTime = DateTime.MinValue;
    /// <summary>
    /// Single permit; RestartCaptureAsync takes it without waiting, so overlapping restart requests
    /// are dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _restartLock = new SemaphoreSlim(1, 1);

    // Set to true only after onconnectionstatechange → Connected. False while ICE roams.
    public bool IsConnected { get; private set; }

    /// <summary>Fires when the peer connection is permanently closed (Failed or Closed).
    /// The caller can use this to start a new session.</summary>
    public event Func<Task> OnSessionEnded;

    /// <summary>Fires when the game window and process are confirmed gone, or no game instance
    /// is found while streaming. Triggers a full game restart.</summary>
    public event Func<Task> OnGameProcessLost;

    /// <summary>Max-bitrate preference the client last sent via DataChannel ({"t":"set_max_bitrate"}).
    /// Applied immediately and used as the ceiling for bitrate step-up. 0 = unlimited.</summary>
    private volatile int _maxBitrateKbps;

    /// <summary>Used by Agent to pass TURN credentials received from the backend.
    /// Takes precedence over private-config.json TURN credentials.</summary>
    private (string Url, string Username, string Password)? _turnCredentials;

    /// <summary>
    /// Only stores dependencies; no window lookup, capture or peer connection happens until a
    /// handshake method is called. initialMaxBitrateKbps of 0 means the configured VideoBitrateKbps
    /// is used, and turnCredentials, when given, replace the TURN entry from PrivateConfig.
    /// </summary>
    public StreamSession(
        AgentConfiguration config,
        ILoggerFactory loggerFactory,
        Func<string, Task> sendToClient,
        int initialMaxBitrateKbps = 0,
        (string Url, string Username, string Password)? turnCredentials = null)
    {
        _config = config;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<StreamSession>();
        _sendToClient = sendToClient;
        _maxBitrateKbps = initialMaxBitrateKbps;
        _turnCredentials = turnCredentials;
    }

    /// <summary>
    /// Agent is the WebRTC offerer (server-initiated pattern).
    /// Called after game is visible; creates DataChannel, offer, and waits for HandleAnswerAsync.
    /// </summary>
    public async Task CreateAndSendOfferAsync(int selectedPid = 0, bool lanMode = false)
    {
        // Runs the offerer setup in order: find the game window, build input injection, capture
        // and audio, create the peer connection and hook its events, add tracks, create the input
        // DataChannel, send a rewritten offer, then start the background loops. Capture does not
        // run yet; the connected-state handler starts it. selectedPid pins the target instance and
        // lanMode changes which ICE candidates are sent. The client's answer must arrive later
        // through HandleAnswerAsync.
        _logger.LogInformation("Agent creating WebRTC offer — game ready (lanMode={LanMode})", lanMode);
        // Resets the session clock so ICE log times and the 30-second restart cooldown count from
        // this handshake.
        _sessionStartTime = DateTime.UtcNow;
        _lastCaptureRestartTime = DateTime.MinValue;
        _lanMode = lanMode;
        _selectedPid = selectedPid;
        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
        // With no executable configured the window search is skipped, _gameWindowInfo stays null
        // and capture covers the full screen.
        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
        {
            _gameProcessName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
            // A positive PID picks that exact instance; otherwise the window found for the process
            // name is used.
            _gameWindowInfo = selectedPid > 0
                ? wm.GetWindowInfoByPid(selectedPid)
                : wm.GetWindowInfo(_gameProcessName);

            // Wait up to 15 s for the game window to appear — it may still be initializing.
            if (_gameWindowInfo == null && _gameProcessName != null)
            {
                _logger.LogInformation("Game window not visible yet — waiting up to 15 s...");
                await _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Game is loading, please wait..." }));
                // Polls every 500 ms until the deadline, so at most about 30 lookups run before
                // falling back to full-screen capture.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (_gameWindowInfo == null && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(500);
                    _gameWindowInfo = selectedPid > 0
                        ? wm.GetWindowInfoByPid(selectedPid)
                        : wm.GetWindowInfo(_gameProcessName);
                }
                if (_gameWindowInfo == null)
                {
                    _logger.LogWarning("Game window did not appear within 15 s — capturing full screen");
                }
            }

            if (_gameWindowInfo != null)
            {
                // Raised before capture is initialised so the first frames show the game rather
                // than whatever window was on top.
                wm.BringToForeground(_gameWindowInfo.Hwnd);
            }
        }

        // The injector receives the same window info that capture uses; null is passed through
        // when no window was found.
        _inputInjector = new InputInjector(_loggerFactory.CreateLogger<InputInjector>(), _config, _gameWindowInfo);

        // Step 1 — initialise capture only (capture and audio are started once the peer is Connected).
        _logger.LogInformation("Step: initialising capture");
        _capture = new ScreenCapture(_config, _loggerFactory.CreateLogger<ScreenCapture>());
        // Initialise with stored bitrate so first encode uses the correct target.
        var videoSource = _capture.Initialise(_gameWindowInfo?.ClientBounds, initialBitrateKbps: _maxBitrateKbps);
        // Read back from the capture rather than from the window, since this is what stats report
        // and what restarts fall back to.
        _captureRect = _capture.Bounds;

        _logger.LogInformation("Step: initialising audio");
        // Built here but started only about 3 s after the peer connects, once the video pipeline
        // is running.
        _audioSource = new LoopbackAudioSource(_loggerFactory.CreateLogger<LoopbackAudioSource>(), _config.AudioCodec);

        // Step 2 — peer connection with local host + TURN/STUN
        _logger.LogInformation("Step: creating RTCPeerConnection");
        // Four public STUN servers are always listed; a TURN server is appended only when
        // credentials came from the caller or PrivateConfig holds a URL.
        var iceServers = new List<RTCIceServer>
        {
            // Public STUN as a last-resort NAT path when TURN is unavailable (CGNAT, etc.)
            new RTCIceServer { urls = "stun:stun.l.google.com:19302" },
            new RTCIceServer { urls = "stun:stun1.l.google.com:19302" },
            new RTCIceServer { urls = "stun:stun.services.mozilla.com:3478" },
            new RTCIceServer { urls = "stun:stun.stunprotocol.org:3478" },
        };
        // Prefer TURN credentials from backend (including no-auth relays); fallback to private-config.
        if (_turnCredentials.HasValue)
        {
            // An empty username means a relay without authentication, so username and credential
            // are left unset on the entry.
            var (url, user, pass) = _turnCredentials.Value;
            var turn = new RTCIceServer { urls = url };
            if (!string.IsNullOrEmpty(user)) { turn.username = user; turn.credential = pass; _logger.LogInformation("Using TURN server from backend (user={User})", user); }
            else _logger.LogInformation("Using TURN server from backend (no-auth)");
            iceServers.Add(turn);
        }
        else if (!string.IsNullOrWhiteSpace(PrivateConfig.TurnUrl))
        {
            var turn = new RTCIceServer { urls = PrivateConfig.TurnUrl };
            if (!string.IsNullOrEmpty(PrivateConfig.TurnUsername)) { turn.username = PrivateConfig.TurnUsername; turn.credential = PrivateConfig.TurnCredential; _logger.LogInformation("Using TURN server from config (fallback, user={User})", PrivateConfig.TurnUsername); }
            else _logger.LogInformation("Using TURN server from config (fallback, no-auth)");
            iceServers.Add(turn);
        }
        else
        {
            // Without TURN, peers behind strict NAT can connect only if STUN-mapped or host
            // candidates get through.
            _logger.LogWarning("No TURN server configured — relay path unavailable (host-to-host only)");
        }

        // Bind to a real LAN IP (never 0.0.0.0 — that produces unusable host candidates).
        var bindAddr = string.IsNullOrWhiteSpace(_config.LocalIpAddress)
            ? ResolveLocalIp()
            : IPAddress.Parse(_config.LocalIpAddress);
        _logger.LogInformation("Bind local address: {Ip}", bindAddr);

        var rtcConfig = new RTCConfiguration
        {
            iceServers = iceServers,
            X_BindAddress = bindAddr,
        };
        _pc = new RTCPeerConnection(rtcConfig);
        _logger.LogInformation("Step: RTCPeerConnection created");

        // 2b. Apply stored bitrate before any track data is queued.
        _currentBitrateKbps = _maxBitrateKbps > 0 ? _maxBitrateKbps : _config.VideoBitrateKbps;

        // 2c. Hook RTCP loss reports and connection state
        _pc.OnReceiveReport += (ep, mediaType, report) =>
        {
            // Only video receiver reports with at least one reception block are used, and only the
            // first block is read.
            if (mediaType == SDPMediaTypesEnum.video &&
                report?.ReceiverReport is { ReceptionReports.Count: > 0 } rr)
            {
                byte loss = rr.ReceptionReports[0].FractionLost;
                _fractionLost = loss;   // store for QualityAdaptorAsync stats reporting
                // FractionLost is out of 255, so anything above 150 is roughly 59 % loss or more.
                // Every such report requests a keyframe, unlike the edge-triggered check in
                // QualityAdaptorAsync.
                if (loss > 150) // ~59% loss → force keyframe
                {
                    _capture?.RequestKeyframe();
                    _logger.LogWarning("High packet loss detected ({Loss}%) — requesting keyframe",
                        loss / 255.0 * 100.0);
                }
            }
        };

        // Drives the session lifecycle: connected starts or resumes streaming, disconnected starts
        // a 30-second recovery timer, failed or closed ends the session.
        _pc.onconnectionstatechange += state =>
        {
            _logger.LogInformation("Peer connection state changed to {S}", state);
            if (state == RTCPeerConnectionState.connected)
            {
                IsConnected = true;
                // Cancelling the pending timer stops the disconnected branch from raising
                // OnSessionEnded after the connection has recovered.
                _disconnectCts?.Cancel();
                _disconnectCts = null;
                // Only the first connected state starts media; later ones after a recovery just
                // log.
                if (!_captureStarted && videoSource is not null)
                {
                    _captureStarted = true;
                    _logger.LogInformation("Connection established — starting video flow");
                    // Started on the thread pool so the peer's event callback is not held by the
                    // delays and the capture start.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Offload the media pipeline from the peer thread after a short settle delay.
                            await Task.Delay(1000, _captureCts.Token);
                            // The frame handler is attached only now, so nothing is sent through
                            // SendVideo before the connection exists.
                            WireVideoSource(videoSource);
                            // If capture was restarted or the session disposed during the 1-second
                            // delay, the cancelled token ends this start quietly through the
                            // OperationCanceledException catch.
                            await _capture.StartAsync(_captureCts.Token);
                            _captureStartedAt = DateTime.UtcNow;  // soft encoder timeout starts here
                            // Set the bitrate one below target, then restore it so the encoder re-applies rate control.
                            int maxBitrate = _maxBitrateKbps > 0 ? _maxBitrateKbps : _config.VideoBitrateKbps;
                            // For example a 5000 kbps target is set to 4999, then back to 5000
                            // after 100 ms.
                            int vbvTarget = maxBitrate - 1;
                            _capture.SetBitrateKbps(vbvTarget);
                            await Task.Delay(100);
                            _capture.SetBitrateKbps(maxBitrate);

                            // Forward encoded audio samples to the peer connection.
                            _audioSource.OnAudioSourceEncodedSample += (uint duration, byte[] sample) =>
                            {
                                // Reads _audioEnabled and _pc at send time, so audio_toggle takes
                                // effect without unsubscribing the handler.
                                if (_audioEnabled) _pc?.SendAudio(duration, sample);
                            };
                            // Give DTLS/SRTP ~2s to settle before audio starts
                            await Task.Delay(2000);
                            // Audio therefore starts about 3 s after the connected state: the 1 s
                            // settle delay plus this 2 s wait, after the video start in between.
                            await _audioSource.StartAudio();
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to start capture after connection");
                        }
                    });
                }
                else
                {
                    _logger.LogInformation("Connection recovered — stream continues");
                }
            }
            else if (state == RTCPeerConnectionState.disconnected)
            {
                // Transient: ICE path lost (WiFi roam, switch failover, NAT timeout).
                // Keep capture running for 30 s while ICE re-probes.
                IsConnected = false;
                _logger.LogWarning("Peer disconnected — waiting up to 30 s for recovery");
                _disconnectCts?.Cancel();
                // A fresh source per disconnect; a repeated disconnected state cancels the earlier
                // timer so only one 30-second countdown is live.
                _disconnectCts = new CancellationTokenSource();
                var token = _disconnectCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Reconectando..." }));
                        // Cancelled by a connected, failed or closed state; otherwise the session
                        // ends when the 30 s run out.
                        await Task.Delay(TimeSpan.FromSeconds(30), token);
                        // Still disconnected after timeout — start a new session
                        _logger.LogError("Peer did not recover within 30 s — ending session");
                        // The event has no default handler; with no subscriber the timeout only
                        // logs.
                        if (OnSessionEnded != null) await OnSessionEnded.Invoke();
                    }
                    catch (OperationCanceledException) { /* recovered before timeout */ }
                });
            }
            else if (state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed)
            {
                // Terminal: ICE permanently failed/closed — no recovery possible
                IsConnected = false;
                _disconnectCts?.Cancel();
                _disconnectCts = null;
                // Before media ever started the client gets a failure message; after streaming it
                // only sees the session end.
                if (!_captureStarted)
                {
                    _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Connection failed. Please try again." }));
                }
                _logger.LogInformation("Peer {S} — ending session", state);
                // Raised off the peer callback, and handler failures are logged rather than
                // propagated.
                _ = Task.Run(async () =>
                {
                    try { if (OnSessionEnded != null) await OnSessionEnded.Invoke(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "OnSessionEnded callback failed"); }
                });
            }
        };

        // 3. Datachannel event hook
        _pc.ondatachannel += channel =>
        {
            // A channel opened by the client replaces the one this side created, so outgoing stats
            // and pings go on the latest channel.
            _inputChannel = channel;
            // Closes while disconnected are ignored, since the 30-second timer or the terminal
            // branch already handles ending the session.
            channel.onclose += () =>
            {
                // SCTP association died. A DataChannel cannot be re-opened mid-session — only a new peer connection can.
                if (!IsConnected) return;  // ignore closes that happen as part of normal teardown
                _logger.LogWarning("DataChannel closed while peer is connected — SCTP transport lost, triggering reconnect");
                _ = Task.Run(async () =>
                {
                    try { if (OnSessionEnded != null) await OnSessionEnded.Invoke(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "OnSessionEnded callback failed"); }
                });
            };
            // Each message is a JSON object whose t field selects the action; input types need the
            // injector, control types work without it.
            channel.onmessage += async (dc, protocol, data) =>
            {
                try
                {
                    // Bad JSON, a missing field or a wrong value type throws inside this try. The
                    // catch below then logs and drops the message.
                    var msg = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data));
                    var type = msg.RootElement.GetProperty("t").GetString();

                    // The click call is not awaited, so the next message is handled without
                    // waiting for this click to finish.
                    if (type == "mc" && _inputInjector is not null)
                    {
                        // Coordinates are normalized to the video; values outside 0..1 are
                        // clamped, so nx 1.3 becomes 1 and -0.2 becomes 0.
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        _inputInjector.SendMouseClickAsync(nx, ny, btn, down);
                    }
                    else if (type == "mcp" && _inputInjector is not null)
                    {
                        // Physical mouse click at the given position
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        await _inputInjector.SendPhysicalMouseClickDirectAsync(nx, ny, btn, down);
                    }
                    else if (type == "mch" && _inputInjector is not null)
                    {
                        // Physical hold-click (down→delay→up), offloaded from the DataChannel callback
                        // so subsequent messages aren't blocked by the inner delay.
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        // Hold time defaults to 500 ms and is clamped to 50..5000, so 20 becomes
                        // 50 and 9000 becomes 5000.
                        int holdMs = Math.Clamp(
                            msg.RootElement.TryGetProperty("holdMs", out var holdProp) ? holdProp.GetInt32() : 500,
                            50, 5000);
                        // Copied to a local so the background task keeps using this injector
                        // instance even if the field is reassigned.
                        var inj = _inputInjector;
                        _ = Task.Run(() => inj.SendPhysicalMouseHoldClickAsync(nx, ny, btn, holdMs));
                    }
                    else if (type == "mm" && _inputInjector is not null)
                    {
                        // Physical mouse move only (no click)
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        _inputInjector.SendMouseMove(nx, ny);
                    }
                    else if (type == "k" && _inputInjector is not null)
                    {
                        string key = msg.RootElement.GetProperty("k").GetString() ?? "";
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        _inputInjector.SendKeyEvent(key, down);
                    }
                    else if (type == "tx" && _inputInjector is not null)
                    {
                        string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                        // Text longer than 500 characters is cut to its first 500, so 620
                        // characters become 500; shorter text passes unchanged.
                        string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                        await _inputInjector.SendTextAsync(safe);
                    }
                    else if (type == "tc" && _inputInjector is not null)
                    {
                        string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                        string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                        await _inputInjector.SendCharByCharAsync(safe);
                    }
                    else if (type == "pong")
                    {
                        // A pong without ts is ignored and leaves the last RTT in place.
                        if (msg.RootElement.TryGetProperty("ts", out var tsProp))
                        {
                            long sentTicks = tsProp.GetInt64();
                            // ts echoes the UTC ticks sent by PingLoopAsync; a difference of
                            // 450,000 ticks is 450,000 / 10,000 = 45 ms.
                            _rttMs = (int)((DateTime.UtcNow.Ticks - sentTicks) / TimeSpan.TicksPerMillisecond);
                            _logger.LogDebug("RTT: {RttMs}ms", _rttMs);
                        }
                    }
                    else if (type == "audio_toggle")
                    {
                        // Client toggles audio playback (mute/unmute stream without closing the session)
                        bool enabled = msg.RootElement.GetProperty("enabled").GetBoolean();
                        // The flag alone gates sending; the source is also paused or resumed when
                        // it exists.
                        _audioEnabled = enabled;
                        if (_audioSource is not null)
                        {
                            if (enabled) await _audioSource.ResumeAudio();
                            else         await _audioSource.PauseAudio();
                        }
                        _logger.LogInformation("Audio streaming {State}", enabled ? "resumed" : "paused");
                    }
                    else if (type == "list_instances")
                    {
                        SendInstanceList();
                    }
                    else if (type == "select_instance")
                    {
                        // Without a pid the message is ignored; with one, capture and input move
                        // to that instance.
                        if (msg.RootElement.TryGetProperty("pid", out var pidProp))
                        {
                            int pid = pidProp.GetInt32();
                            await SwitchInstanceAsync(pid);
                        }
                    }
                    else if (type == "request_keyframe")
                    {
                        _capture?.RequestKeyframe();
                        _logger.LogInformation("Keyframe requested by client");
                    }
                    else if (type == "set_max_bitrate")
                    {
                        // Client changed its max-bitrate preference — store it and apply it to the encoder now.
                        if (msg.RootElement.TryGetProperty("bitrateKbps", out var bpProp))
                        {
                            // 0 means no client cap: the encoder goes back to VideoBitrateKbps and
                            // later step-ups are capped there. A value of 2500 sets the target to
                            // 2500; 0 with a configured 4000 sets 4000.
                            int newMax = bpProp.GetInt32();
                            _maxBitrateKbps = newMax;
                            int target = newMax > 0 ? newMax : _config.VideoBitrateKbps;
                            _currentBitrateKbps = target;
                            _capture?.SetBitrateKbps(target);
                            _logger.LogInformation("Max bitrate applied: {Bitrate}kbps{Mode}",
                                target, newMax == 0 ? " (unlimited)" : "");
                        }
                    }
                    else if (type == "app_background")
                    {
                        // Mobile app backgrounded — pause video to save battery; keep DataChannel alive
                        _videoPaused = true;
                        _logger.LogInformation("App backgrounded — video paused, DataChannel active");
                    }
                    else if (type == "app_foreground")
                    {
                        // App returned to foreground — resume video, request keyframe so renderer snaps sharp
                        _videoPaused = false;
                        // Frames were dropped while paused, so a keyframe is requested to give the
                        // decoder a fresh starting picture.
                        _capture?.RequestKeyframe();
                        _logger.LogInformation("App foregrounded — video resumed");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "DataChannel message error");
                }
            };
        };

        // 4. Forward ICE candidates
        _pc.onicecandidate += async candidate =>
        {
            // A null candidate marks the end of gathering and is not forwarded.
            if (candidate is null) return;
            double elapsed = (DateTime.UtcNow - _sessionStartTime).TotalSeconds;
            string candidateStr = candidate.candidate ?? string.Empty;
            // Candidates that IsPublicCandidate rejects are only logged at debug level and never
            // reach the client.
            bool isPublic = IsPublicCandidate(candidateStr);
            string candidateType = ExtractCandidateType(candidateStr);
            if (!isPublic)
            {
                _logger.LogDebug("ICE candidate filtered [{ElapsedSecs:F1}s]: {Type} (non-public)",
                    elapsed, candidateType);
                return;
            }

            _logger.LogInformation("ICE candidate ready [{ElapsedSecs:F1}s]: {Type}",
                elapsed, candidateType);

            // Make sure the candidate string has the "candidate:" prefix.
            if (!string.IsNullOrEmpty(candidateStr) && !candidateStr.StartsWith("candidate:"))
            {
                // Ensures the candidate field always carries the candidate: prefix, whichever form
                // the library produced.
                candidateStr = "candidate:" + candidateStr;
            }

            // Clean candidate: remove invalid raddr/rport 0 from relay
            candidateStr = CleanCandidateString(candidateStr);

            // Send each ICE candidate 3 times, once per media section (video, audio, data).
            for (int repeat = 0; repeat < 3; repeat++)
            {
                // Index 0, 1 and 2 are paired with the mids video, audio and data, so the client
                // can add whichever pair matches its description.
                string mid = repeat == 0 ? "video" : (repeat == 1 ? "audio" : "data");
                string iceMsg = JsonSerializer.Serialize(new
                {
                    t   = "ice",
                    candidate = new
                    {
                        candidate     = candidateStr,
                        sdpMLineIndex = repeat,
                        sdpMid        = mid,
                    },
                });
                // Sends are awaited one by one, so the three copies leave in index order.
                await _sendToClient(iceMsg);
            }
        };

        // 8. Add video + audio tracks
        _logger.LogInformation("Step: getting video formats");
        // First throws if the source offers no H.264 format, which aborts setup before any track
        // is added.
        _h264Format = videoSource.GetVideoSourceFormats().First(f => f.Codec == VideoCodecsEnum.H264);
        var videoTrack = new MediaStreamTrack(new List<VideoFormat> { _h264Format }, MediaStreamStatusEnum.SendOnly);
        _pc.addTrack(videoTrack);

        var audioTrack = new MediaStreamTrack(_audioSource.GetAudioSourceFormats(), MediaStreamStatusEnum.SendOnly);
        _pc.addTrack(audioTrack);

        // 8b. Pin encoder to H.264 so it never switches to VP8/VP9 (e.g. after format renegotiation)
        videoSource.SetVideoSourceFormat(_h264Format);
        _logger.LogInformation("Step: tracks added");

        // 9. createDataChannel("input") — Agent is the OFFERER.
        _inputChannel = await _pc.createDataChannel("input");
        // Same message set as the ondatachannel handler above, attached to the channel this side
        // creates; it differs only in select_instance, where a missing pid throws and is logged by
        // the catch.
        _inputChannel.onmessage += async (dc, protocol, data) =>
        {
            try
            {
                // Parse errors and missing or mistyped fields throw into the catch below, which
                // logs and drops the message.
                var msg = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data));
                var type = msg.RootElement.GetProperty("t").GetString();

                if (type == "mc" && _inputInjector is not null)
                {
                    float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                    float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                    int btn = msg.RootElement.GetProperty("b").GetInt32();
                    int down = msg.RootElement.GetProperty("d").GetInt32();
                    _inputInjector.SendMouseClickAsync(nx, ny, btn, down);
                }
                else if (type == "mcp" && _inputInjector is not null)
                {
                    float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                    float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                    int btn = msg.RootElement.GetProperty("b").GetInt32();
                    int down = msg.RootElement.GetProperty("d").GetInt32();
                    await _inputInjector.SendPhysicalMouseClickDirectAsync(nx, ny, btn, down);
                }
                else if (type == "mch" && _inputInjector is not null)
                {
                    float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                    float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                    int btn = msg.RootElement.GetProperty("b").GetInt32();
                    int holdMs = Math.Clamp(
                        msg.RootElement.TryGetProperty("holdMs", out var holdProp) ? holdProp.GetInt32() : 500,
                        50, 5000);
                    var inj = _inputInjector;
                    _ = Task.Run(() => inj.SendPhysicalMouseHoldClickAsync(nx, ny, btn, holdMs));
                }
                else if (type == "mm" && _inputInjector is not null)
                {
                    float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                    float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                    _inputInjector.SendMouseMove(nx, ny);
                }
                else if (type == "k" && _inputInjector is not null)
                {
                    string key = msg.RootElement.GetProperty("k").GetString() ?? "";
                    int down = msg.RootElement.GetProperty("d").GetInt32();
                    _inputInjector.SendKeyEvent(key, down);
                }
                else if (type == "tx" && _inputInjector is not null)
                {
                    string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                    string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                    await _inputInjector.SendTextAsync(safe);
                }
                else if (type == "tc" && _inputInjector is not null)
                {
                    string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                    string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                    await _inputInjector.SendCharByCharAsync(safe);
                }
                else if (type == "pong")
                {
                    if (msg.RootElement.TryGetProperty("ts", out var tsProp))
                    {
                        long sentTicks = tsProp.GetInt64();
                        _rttMs = (int)((DateTime.UtcNow.Ticks - sentTicks) / TimeSpan.TicksPerMillisecond);
                        _logger.LogDebug("RTT: {RttMs}ms", _rttMs);
                    }
                }
                else if (type == "audio_toggle")
                {
                    bool enabled = msg.RootElement.GetProperty("enabled").GetBoolean();
                    _audioEnabled = enabled;
                    if (_audioSource is not null)
                    {
                        if (enabled) await _audioSource.ResumeAudio();
                        else         await _audioSource.PauseAudio();
                    }
                    _logger.LogInformation("Audio streaming {State}", enabled ? "resumed" : "paused");
                }
                else if (type == "list_instances")
                {
                    SendInstanceList();
                }
                else if (type == "select_instance")
                {
                    // GetProperty throws when pid is absent; the catch then logs a DataChannel
                    // message error.
                    int pid = msg.RootElement.GetProperty("pid").GetInt32();
                    await SwitchInstanceAsync(pid);
                }
                else if (type == "request_keyframe")
                {
                    _capture?.RequestKeyframe();
                    _logger.LogInformation("Keyframe requested by client");
                }
                else if (type == "set_max_bitrate")
                {
                    if (msg.RootElement.TryGetProperty("bitrateKbps", out var bpProp))
                    {
                        int newMax = bpProp.GetInt32();
                        _maxBitrateKbps = newMax;
                        int target = newMax > 0 ? newMax : _config.VideoBitrateKbps;
                        _currentBitrateKbps = target;
                        _capture?.SetBitrateKbps(target);
                        _logger.LogInformation("Max bitrate applied: {Bitrate}kbps{Mode}",
                            target, newMax == 0 ? " (unlimited)" : "");
                    }
                }
                else if (type == "app_background")
                {
                    _videoPaused = true;
                    _logger.LogInformation("App backgrounded — video paused, DataChannel active");
                }
                else if (type == "app_foreground")
                {
                    _videoPaused = false;
                    _capture?.RequestKeyframe();
                    _logger.LogInformation("App foregrounded — video resumed");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DataChannel message error");
            }
        };
        _logger.LogInformation("Step: DataChannel 'input' created (agent-initiated)");

        // 11. createOffer + setLocalDescription + send offer to client
        _logger.LogInformation("Step: createOffer (agent-initiated)");

        // setRemoteDescription is deferred to HandleAnswerAsync.
        var offer = _pc.createOffer(null);
        // Set before the text is rewritten; the rewrites below change only what the client
        // receives, not the local description.
        await _pc.setLocalDescription(offer);
        _logger.LogInformation("Step: offer created, sending to client");

        // Candidate lines embedded in the offer are filtered with the same rule as trickled
        // candidates.
        string offerSdp = StripPrivateCandidatesFromSdp(offer.sdp);
        // Renames SAVP media profiles to SAVPF; the following Replace adds H.264 fmtp and NACK
        // lines only if the offer contains exactly the transport-cc line for payload type 100,
        // otherwise it changes nothing.
        offerSdp = offerSdp.Replace("UDP/TLS/RTP/SAVP ", "UDP/TLS/RTP/SAVPF ");
        // Advertise RTCP FB and H.264 parameters so libwebrtc clients accept video.
        offerSdp = offerSdp.Replace(
            "a=rtcp-fb:100 transport-cc\r\n",
            "a=fmtp:100 level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f\r\n" +
            "a=rtcp-fb:100 nack\r\n" +
            "a=rtcp-fb:100 nack pli\r\n" +
            "a=rtcp-fb:100 transport-cc\r\n");

        // The SDP type goes out in lower case inside a nested sdp object, together with the
        // rewritten SDP text.
        await _sendToClient(JsonSerializer.Serialize(new { type = "offer", sdp = new { type = offer.type.ToString().ToLower(), sdp = offerSdp } }));

        // Start window monitor now (game is already active) not waiting for WebRTC to establish
        if (_gameProcessName != null)
        {
            // A new token source per handshake; these loops run until DisposeAsync cancels it, and
            // start only when a game executable is configured.
            _monitorCts = new CancellationTokenSource();
            _monitorWindowTask = MonitorWindowAsync(_monitorCts.Token);
            _playerInfoTask = PlayerInfoTimerAsync(_monitorCts.Token);
            _qualityAdaptorTask = QualityAdaptorAsync(_monitorCts.Token);
            _pingTask = PingLoopAsync(_monitorCts.Token);
        }
    }

    /// <summary>
    /// Answerer setup: the same window search, capture, audio, peer events and tracks as
    /// CreateAndSendOfferAsync, but it applies the client's offer, creates the answer and relies on
    /// the client to open the DataChannel. Tracks are added before the remote offer is applied, and
    /// the answer is built from both. When PrivateConfig names a game server, the server-connection
    /// check is started as well.
    /// </summary>
    public async Task HandleOfferAsync(string offerSdp, int selectedPid = 0, bool lanMode = false)
    {
        _logger.LogInformation("Received SDP offer — setting up WebRTC (lanMode={LanMode})", lanMode);
        _sessionStartTime = DateTime.UtcNow;
        _lastCaptureRestartTime = DateTime.MinValue;
        _lanMode = lanMode;

        _selectedPid = selectedPid;
        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
        {
            _gameProcessName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
            _gameWindowInfo = selectedPid > 0
                ? wm.GetWindowInfoByPid(selectedPid)
                : wm.GetWindowInfo(_gameProcessName);

            // No window visible yet — wait up to 15 s for it to appear before giving up.
            // Important when the client connects immediately after launch (game still loading).
            if (_gameWindowInfo == null && _gameProcessName != null)
            {
                _logger.LogInformation("Game window not visible yet — waiting up to 15 s...");
                await _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Game is loading, please wait..." }));
                // Same 15-second wait at 500 ms intervals as on the offerer path, after telling
                // the client the game is loading.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (_gameWindowInfo == null && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(500);
                    _gameWindowInfo = selectedPid > 0
                        ? wm.GetWindowInfoByPid(selectedPid)
                        : wm.GetWindowInfo(_gameProcessName);
                }
                if (_gameWindowInfo == null)
                {
                    _logger.LogWarning("Game window did not appear within 15 s — capturing full screen");
                }
            }

            if (_gameWindowInfo != null)
            {
                // Bring window to foreground before capture starts
                wm.BringToForeground(_gameWindowInfo.Hwnd);
            }
        }

        _inputInjector = new InputInjector(_loggerFactory.CreateLogger<InputInjector>(), _config, _gameWindowInfo);

        // Step 1 — initialise capture only (capture and audio are started once the peer is Connected).
        _logger.LogInformation("Step: initialising capture");
        _capture = new ScreenCapture(_config, _loggerFactory.CreateLogger<ScreenCapture>());
        var videoSource = _capture.Initialise(_gameWindowInfo?.ClientBounds, initialBitrateKbps: _maxBitrateKbps);
        _captureRect = _capture.Bounds;

        _logger.LogInformation("Step: initialising audio");
        _audioSource = new LoopbackAudioSource(_loggerFactory.CreateLogger<LoopbackAudioSource>(), _config.AudioCodec);

        // Step 2 — build peer connection
        _logger.LogInformation("Step: creating RTCPeerConnection");

        // Build ICE server list: public STUN, plus TURN when configured
        var iceServers = new List<RTCIceServer>
        {
            new RTCIceServer { urls = "stun:stun.l.google.com:19302" },
            new RTCIceServer { urls = "stun:stun1.l.google.com:19302" },
            new RTCIceServer { urls = "stun:stun.services.mozilla.com:3478" },
            new RTCIceServer { urls = "stun:stun.stunprotocol.org:3478" },
        };

        // Prefer TURN credentials from backend (including no-auth relays); fallback to private-config.
        if (_turnCredentials.HasValue)
        {
            var (url, user, pass) = _turnCredentials.Value;
            var turn = new RTCIceServer { urls = url };
            if (!string.IsNullOrEmpty(user)) { turn.username = user; turn.credential = pass; _logger.LogInformation("Using TURN server from backend (user={User})", user); }
            else _logger.LogInformation("Using TURN server from backend (no-auth)");
            iceServers.Add(turn);
        }
        else if (!string.IsNullOrWhiteSpace(PrivateConfig.TurnUrl))
        {
            var turn = new RTCIceServer { urls = PrivateConfig.TurnUrl };
            if (!string.IsNullOrEmpty(PrivateConfig.TurnUsername)) { turn.username = PrivateConfig.TurnUsername; turn.credential = PrivateConfig.TurnCredential; _logger.LogInformation("Using TURN server from config (fallback, user={User})", PrivateConfig.TurnUsername); }
            else _logger.LogInformation("Using TURN server from config (fallback, no-auth)");
            iceServers.Add(turn);
        }
        else
        {
            _logger.LogWarning("No TURN server configured — relay path unavailable (host-to-host only)");
        }

        // Bind to a real LAN IP (never 0.0.0.0 — that produces unusable host candidates).
        var bindAddr = string.IsNullOrWhiteSpace(_config.LocalIpAddress)
            ? ResolveLocalIp()
            : IPAddress.Parse(_config.LocalIpAddress);
        _logger.LogInformation("Bind local address: {Ip}", bindAddr);

        var rtcConfig = new RTCConfiguration
        {
            iceServers = iceServers,
            X_BindAddress = bindAddr,
        };
        _pc = new RTCPeerConnection(rtcConfig);
        _logger.LogInformation("Step: RTCPeerConnection created");

        // 2b. Apply stored bitrate before any track data is queued.
        _currentBitrateKbps = _maxBitrateKbps > 0 ? _maxBitrateKbps : _config.VideoBitrateKbps;

        // 2c. Hook RTCP loss reports and connection state
        _pc.OnReceiveReport += (ep, mediaType, report) =>
        {
            if (mediaType == SDPMediaTypesEnum.video &&
                report?.ReceiverReport is { ReceptionReports.Count: > 0 } rr)
            {
                byte loss = rr.ReceptionReports[0].FractionLost;
                _fractionLost = loss;   // store for QualityAdaptorAsync stats reporting
                if (loss > 150) // ~59% loss → force keyframe
                {
                    _capture?.RequestKeyframe();
                    _logger.LogWarning("High packet loss detected ({Loss}%) — requesting keyframe",
                        loss / 255.0 * 100.0);
                }
            }
        };

        // Same lifecycle handling as on the offerer path: the first connected state starts media,
        // disconnected waits 30 s, failed or closed ends the session.
        _pc.onconnectionstatechange += state =>
        {
            _logger.LogInformation("Peer connection state changed to {S}", state);
            if (state == RTCPeerConnectionState.connected)
            {
                IsConnected = true;
                _disconnectCts?.Cancel();
                _disconnectCts = null;
                if (!_captureStarted && videoSource is not null)
                {
                    _captureStarted = true;
                    _logger.LogInformation("Connection established — starting video flow");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Offload heavy media pipeline off the peer thread
                            await Task.Delay(1000, _captureCts.Token);
                            WireVideoSource(videoSource);
                            await _capture.StartAsync(_captureCts.Token);
                            _captureStartedAt = DateTime.UtcNow;  // soft encoder timeout starts here
                            // Set the bitrate one below target, then restore it so the encoder re-applies rate control.
                            int maxBitrate = _maxBitrateKbps > 0 ? _maxBitrateKbps : _config.VideoBitrateKbps;
                            int vbvTarget = maxBitrate - 1;
                            _capture.SetBitrateKbps(vbvTarget);
                            await Task.Delay(100);
                            _capture.SetBitrateKbps(maxBitrate);

                            // Forward encoded audio samples to the peer connection.
                            _audioSource.OnAudioSourceEncodedSample += (uint duration, byte[] sample) =>
                            {
                                if (_audioEnabled) _pc?.SendAudio(duration, sample);
                            };
                            // Give DTLS/SRTP ~2s to settle before audio starts
                            await Task.Delay(2000);
                            await _audioSource.StartAudio();
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to start capture after connection");
                        }
                    });
                }
                else
                {
                    _logger.LogInformation("Connection recovered — stream continues");
                }
            }
            else if (state == RTCPeerConnectionState.disconnected)
            {
                // Transient: ICE path lost (WiFi roam, switch failover, NAT timeout).
                // Keep capture running for 30 s while ICE re-probes.
                IsConnected = false;
                _logger.LogWarning("Peer disconnected — waiting up to 30 s for recovery");
                _disconnectCts?.Cancel();
                _disconnectCts = new CancellationTokenSource();
                var token = _disconnectCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Reconectando..." }));
                        await Task.Delay(TimeSpan.FromSeconds(30), token);
                        // Still disconnected after timeout — start a new session
                        _logger.LogError("Peer did not recover within 30 s — ending session");
                        if (OnSessionEnded != null) await OnSessionEnded.Invoke();
                    }
                    catch (OperationCanceledException) { /* recovered before timeout */ }
                });
            }
            else if (state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed)
            {
                // Terminal: ICE permanently failed/closed — no recovery possible
                IsConnected = false;
                _disconnectCts?.Cancel();
                _disconnectCts = null;
                if (!_captureStarted)
                {
                    _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Connection failed. Please try again." }));
                }
                _logger.LogInformation("Peer {S} — ending session", state);
                _ = Task.Run(async () =>
                {
                    try { if (OnSessionEnded != null) await OnSessionEnded.Invoke(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "OnSessionEnded callback failed"); }
                });
            }
        };

        // 3. ondatachannel hook — client opens DataChannel after receiving the answer
        _pc.ondatachannel += channel =>
        {
            // In the answerer role this is the only place _inputChannel is set, so stats, pings
            // and instance lists wait until the client opens its channel.
            _inputChannel = channel;
            channel.onclose += () =>
            {
                // SCTP association died. A DataChannel cannot be re-opened mid-session — only a new peer connection can.
                if (!IsConnected) return;  // ignore closes that happen as part of normal teardown
                _logger.LogWarning("DataChannel closed while peer is connected — SCTP transport lost, triggering reconnect");
                _ = Task.Run(async () =>
                {
                    try { if (OnSessionEnded != null) await OnSessionEnded.Invoke(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "OnSessionEnded callback failed"); }
                });
            };
            // Same dispatch as the offerer handlers; here select_instance ignores a message
            // without pid.
            channel.onmessage += async (dc, protocol, data) =>
            {
                try
                {
                    // As on the offer path, a malformed message throws, and the catch below logs
                    // and drops it.
                    var msg = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(data));
                    var type = msg.RootElement.GetProperty("t").GetString();

                    if (type == "mc" && _inputInjector is not null)
                    {
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        _inputInjector.SendMouseClickAsync(nx, ny, btn, down);
                    }
                    else if (type == "mcp" && _inputInjector is not null)
                    {
                        // Physical mouse click at the given position
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        await _inputInjector.SendPhysicalMouseClickDirectAsync(nx, ny, btn, down);
                    }
                    else if (type == "mch" && _inputInjector is not null)
                    {
                        // Physical hold-click (down→delay→up), offloaded from the DataChannel callback
                        // so subsequent messages aren't blocked by the inner delay.
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        int btn = msg.RootElement.GetProperty("b").GetInt32();
                        int holdMs = Math.Clamp(
                            msg.RootElement.TryGetProperty("holdMs", out var holdProp) ? holdProp.GetInt32() : 500,
                            50, 5000);
                        var inj = _inputInjector;
                        _ = Task.Run(() => inj.SendPhysicalMouseHoldClickAsync(nx, ny, btn, holdMs));
                    }
                    else if (type == "mm" && _inputInjector is not null)
                    {
                        // Physical mouse move only (no click)
                        float nx = Math.Clamp(msg.RootElement.GetProperty("nx").GetSingle(), 0f, 1f);
                        float ny = Math.Clamp(msg.RootElement.GetProperty("ny").GetSingle(), 0f, 1f);
                        _inputInjector.SendMouseMove(nx, ny);
                    }
                    else if (type == "k" && _inputInjector is not null)
                    {
                        string key = msg.RootElement.GetProperty("k").GetString() ?? "";
                        int down = msg.RootElement.GetProperty("d").GetInt32();
                        _inputInjector.SendKeyEvent(key, down);
                    }
                    else if (type == "tx" && _inputInjector is not null)
                    {
                        string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                        // Sanitize: max 500 chars
                        string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                        await _inputInjector.SendTextAsync(safe);
                    }
                    else if (type == "tc" && _inputInjector is not null)
                    {
                        string txt = msg.RootElement.GetProperty("txt").GetString() ?? "";
                        string safe = txt.Length > 500 ? txt.Substring(0, 500) : txt;
                        await _inputInjector.SendCharByCharAsync(safe);
                    }
                    else if (type == "pong")
                    {
                        if (msg.RootElement.TryGetProperty("ts", out var tsProp))
                        {
                            long sentTicks = tsProp.GetInt64();
                            _rttMs = (int)((DateTime.UtcNow.Ticks - sentTicks) / TimeSpan.TicksPerMillisecond);
                            _logger.LogDebug("RTT: {RttMs}ms", _rttMs);
                        }
                    }
                    else if (type == "audio_toggle")
                    {
                        // Client toggles audio playback (mute/unmute stream without closing the session)
                        bool enabled = msg.RootElement.GetProperty("enabled").GetBoolean();
                        _audioEnabled = enabled;
                        if (_audioSource is not null)
                        {
                            if (enabled) await _audioSource.ResumeAudio();
                            else         await _audioSource.PauseAudio();
                        }
                        _logger.LogInformation("Audio streaming {State}", enabled ? "resumed" : "paused");
                    }
                    else if (type == "list_instances")
                    {
                        SendInstanceList();
                    }
                    else if (type == "select_instance")
                    {
                        if (msg.RootElement.TryGetProperty("pid", out var pidProp))
                        {
                            int pid = pidProp.GetInt32();
                            await SwitchInstanceAsync(pid);
                        }
                    }
                    else if (type == "request_keyframe")
                    {
                        _capture?.RequestKeyframe();
                        _logger.LogInformation("Keyframe requested by client");
                    }
                    else if (type == "set_max_bitrate")
                    {
                        // Client changed its max-bitrate preference — store it and apply it to the encoder now.
                        if (msg.RootElement.TryGetProperty("bitrateKbps", out var bpProp))
                        {
                            int newMax = bpProp.GetInt32();
                            _maxBitrateKbps = newMax;
                            int target = newMax > 0 ? newMax : _config.VideoBitrateKbps;
                            _currentBitrateKbps = target;
                            _capture?.SetBitrateKbps(target);
                            _logger.LogInformation("Max bitrate applied: {Bitrate}kbps{Mode}",
                                target, newMax == 0 ? " (unlimited)" : "");
                        }
                    }
                    else if (type == "app_background")
                    {
                        // Mobile app backgrounded — pause video to save battery; keep DataChannel alive
                        _videoPaused = true;
                        _logger.LogInformation("App backgrounded — video paused, DataChannel active");
                    }
                    else if (type == "app_foreground")
                    {
                        // App returned to foreground — resume video, request keyframe so renderer snaps sharp
                        _videoPaused = false;
                        _capture?.RequestKeyframe();
                        _logger.LogInformation("App foregrounded — video resumed");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "DataChannel message error");
                }
            };
        };

        // 4. Forward ICE candidates
        _pc.onicecandidate += async candidate =>
        {
            if (candidate is null) return;
            double elapsed = (DateTime.UtcNow - _sessionStartTime).TotalSeconds;
            string candidateStr = candidate.candidate ?? string.Empty;
            bool isPublic = IsPublicCandidate(candidateStr);
            string candidateType = ExtractCandidateType(candidateStr);

            if (!isPublic)
            {
                _logger.LogDebug("ICE candidate filtered [{ElapsedSecs:F1}s]: {Type} (non-public)",
                    elapsed, candidateType);
                return;
            }

            _logger.LogInformation("ICE candidate ready [{ElapsedSecs:F1}s]: {Type}",
                elapsed, candidateType);

            // Make sure candidate string has "candidate:" prefix
            if (!string.IsNullOrEmpty(candidateStr) && !candidateStr.StartsWith("candidate:"))
            {
                candidateStr = "candidate:" + candidateStr;
            }

            // Clean candidate: remove invalid raddr/rport 0 from relay
            candidateStr = CleanCandidateString(candidateStr);

            // Send each ICE candidate 3 times, once per media line index (0, 1, 2).
            for (int repeat = 0; repeat < 3; repeat++)
            {
                // Here the mid is the index as text (0, 1, 2), unlike the offerer path, which
                // sends named mids.
                string iceMsg = JsonSerializer.Serialize(new
                {
                    t = "ice",
                    candidate = new
                    {
                        candidate = candidateStr,
                        sdpMid = repeat.ToString(),
                        sdpMLineIndex = (ushort)repeat,
                    },
                });
                await _sendToClient(iceMsg);
                _logger.LogDebug("ICE candidate message sent: {Candidate}", candidateStr);
            }
        };

        // 5. Get video formats (sample event is hooked once the peer is connected)
        _logger.LogInformation("Step: getting video formats");
        _h264Format = videoSource.GetVideoSourceFormats().First(f => f.Codec == VideoCodecsEnum.H264);

        // 6. Add video and audio tracks
        var videoTrack = new MediaStreamTrack(new List<VideoFormat> { _h264Format },
                                       MediaStreamStatusEnum.SendOnly);
        _pc.addTrack(videoTrack);

        var audioTrack = new MediaStreamTrack(_audioSource.GetAudioSourceFormats(), MediaStreamStatusEnum.SendOnly);
        _pc.addTrack(audioTrack);

        // 6b. Pin encoder to H.264 so it never switches to VP8/VP9 (e.g. after format renegotiation)
        videoSource.SetVideoSourceFormat(_h264Format);

        // 7. Handle Remote Offer
        _logger.LogInformation("Step: setRemoteDescription");
        _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.offer,
            sdp  = offerSdp
        });

        // 8. Create and send answer
        _logger.LogInformation("Step: createAnswer");
        var answer = _pc.createAnswer(null);
        await _pc.setLocalDescription(answer);
        _logger.LogInformation("Step: answer set, sending to client");

        // Only the answer's candidate lines are filtered; the SAVPF and H.264 rewrites used for
        // the offer are not applied to answers.
        string answerSdp = StripPrivateCandidatesFromSdp(answer.sdp);
        string answerMsg = JsonSerializer.Serialize(new
        {
            type = "answer",
            sdp = new { type = answer.type.ToString().ToLower(), sdp = answerSdp }
        });
        await _sendToClient(answerMsg);

        // Start window monitor now (game is already active)
        if (_gameProcessName != null)
        {
            _monitorCts = new CancellationTokenSource();
            _monitorWindowTask = MonitorWindowAsync(_monitorCts.Token);
            _playerInfoTask = PlayerInfoTimerAsync(_monitorCts.Token);
            _qualityAdaptorTask = QualityAdaptorAsync(_monitorCts.Token);
            _pingTask = PingLoopAsync(_monitorCts.Token);
            // The official-server check runs only on this path and only when a server IP is
            // configured.
            if (!string.IsNullOrWhiteSpace(PrivateConfig.GameServerIp))
                _ = MonitorServerConnectionAsync(_monitorCts.Token);
        }
    }

    /// <summary>Sends the list of running game instances (pid + title) over the DataChannel.
    /// If none are found while streaming, the game is treated as closed.</summary>
    private void SendInstanceList()
    {
        // Needs a channel to reply on and a configured executable; otherwise the request is
        // ignored.
        if (_inputChannel is null || string.IsNullOrWhiteSpace(_config.GameExecutable)) return;
        try
        {
            string processName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
            var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
            // Lists every instance of the process name; each entry carries only its pid and window
            // title.
            var instances = wm.GetAllInstances(processName, null)
                .Select(i => new { pid = i.Pid, title = i.Title })
                .ToList();
            string json = JsonSerializer.Serialize(new { t = "instance_list", instances });
            // The list is sent before the empty check, so the client also receives an empty
            // instance_list.
            _inputChannel.send(json);
            _logger.LogInformation("Sent instance_list: {Count} instance(s)", instances.Count);

            // No instances while streaming is treated as the game having closed; before capture
            // starts an empty list is only reported.
            if (instances.Count == 0 && _captureStarted)
            {
                _logger.LogWarning("No game instances found during list_instances — stopping stream");
                _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Game is closed, please reconnect" }));
                _ = Task.Run(async () =>
                {
                    try { if (OnGameProcessLost != null) await OnGameProcessLost.Invoke(); }
                    catch (Exception ex) { _logger.LogWarning(ex, "OnGameProcessLost callback failed"); }
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("SendInstanceList failed: {Ex}", ex.Message);
        }
    }

    /// <summary>Switches capture and input to the game instance with the given PID.</summary>
    private async Task SwitchInstanceAsync(int pid)
    {
        try
        {
            // The new PID also retargets MonitorWindowAsync, IsGameProcessAlive and the server
            // check to this instance.
            _selectedPid = pid;
            var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
            var info = wm.GetWindowInfoByPid(pid);
            if (info == null)
            {
                _logger.LogWarning("SwitchInstance: PID {Pid} not found", pid);
                return;
            }
            _gameWindowInfo = info;
            wm.BringToForeground(info.Hwnd);
            // A non-null result replaces the info so input and capture use the window's position
            // after centering.
            var centered = wm.CenterWindow(info.Hwnd);
            if (centered != null)
            {
                info = centered;
                _gameWindowInfo = centered;
            }
            _inputInjector?.UpdateGameWindow(info);
            // RestartCaptureAsync can return without restarting when another restart is running or
            // the early cooldown applies.
            await RestartCaptureAsync(info.ClientBounds);
            _logger.LogInformation("Switched active instance to PID {Pid}", pid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SwitchInstanceAsync failed");
        }
    }

    /// <summary>
    /// Sends player info once right away and then every 10 s until cancelled; other exceptions are
    /// swallowed so the loop keeps going. The first call usually happens before the peer connects,
    /// and SendPlayerInfo then returns without sending.
    /// </summary>
    private async Task PlayerInfoTimerAsync(CancellationToken ct)
    {
        SendPlayerInfo();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(10_000, ct);
                SendPlayerInfo();
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>Parses player name/level/resets from the game window title and sends them
    /// together with current stream stats over the DataChannel.</summary>
    private void SendPlayerInfo()
    {
        // Nothing is sent before connection, without a channel, or when capture covers the full
        // screen with no window.
        if (!IsConnected || _inputChannel is null || _gameWindowInfo is null) return;
        try
        {
            var sb = new StringBuilder(256);
            // The title is read into a 256-character buffer, so longer titles are cut before
            // matching.
            NativeInterop.GetWindowText(_gameWindowInfo.Hwnd, sb, sb.Capacity);
            string title = sb.ToString();
            var match = PlayerInfoRegex.Match(title);
            // A title without all four fields sends nothing this round.
            if (!match.Success) return;

            string name = match.Groups[1].Value;
            // int.Parse can overflow on very long digit runs; the catch below logs that at debug
            // level.
            int level = int.Parse(match.Groups[2].Value);
            int masterLevel = int.Parse(match.Groups[3].Value);
            int resets = int.Parse(match.Groups[4].Value);
            // For example 2500 kbps is HD, 1200 is SD and 600 is Low.
            string quality = _currentBitrateKbps >= 2000 ? "HD" : _currentBitrateKbps >= 800 ? "SD" : "Low";
            // Loss is turned into a percent and back, so the loss field is the same 0..1 fraction
            // as in stream_stats: FractionLost 51 gives 20 % and loss 0.2.
            double lossPct = _fractionLost / 255.0 * 100.0;

            string json = JsonSerializer.Serialize(new
            {
                t = "player_info",
                name,
                level,
                masterLevel,
                resets,
                bitrateKbps = _currentBitrateKbps,
                quality,
                fps = _currentFps,
                levelIdx = _currentLevelIdx,
                loss = lossPct / 100.0,
                rttMs = _rttMs,
                width = _captureRect.Width,
                height = _captureRect.Height,
            });
            _inputChannel.send(json);
            _logger.LogDebug("Sent player_info: {Name} Lv{Level} ML{ML} R{Resets} | {Bitrate}kbps {Quality} {Fps}fps RTT{Rtt}ms",
                name, level, masterLevel, resets, _currentBitrateKbps, quality, _currentFps, _rttMs);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("SendPlayerInfo failed: {Ex}", ex.Message);
        }
    }

    /// <summary>Called when the client sends its SDP answer. Sets remote description, completing
    /// the offerer handshake started in CreateAndSendOfferAsync.</summary>
    public async Task HandleAnswerAsync(string answerSdp)
    {
        // Completes the offerer handshake; it runs synchronously despite being async, and a
        // rejected answer is only logged before returning.
        if (_pc is null)
        {
            _logger.LogError("HandleAnswerAsync called but _pc is null");
            return;
        }
        _logger.LogInformation("Step: setRemoteDescription (answer from client)");
        var result = _pc.setRemoteDescription(new RTCSessionDescriptionInit
        {
            type = RTCSdpType.answer,
            sdp  = answerSdp
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            _logger.LogError("Client answer rejected: {Result}", result);
            return;
        }
        _logger.LogInformation("Step: answer set, handshake complete");
    }

    /// <summary>
    /// Adds one remote candidate from the client's ice message. Loopback candidates are dropped,
    /// .local hostnames are replaced with an IPv4 address when DNS resolves them, and a missing
    /// sdpMid or sdpMLineIndex defaults to 0.
    /// </summary>
    public async Task HandleIceCandidateAsync(JsonElement candidateElement)
    {
        if (_pc is null) return;

        string candidateStr = candidateElement.GetProperty("candidate").GetString();
        _logger.LogDebug("Remote ICE candidate: {C}", candidateStr);

        // Skip loopback candidates
        if (candidateStr?.Contains("127.0.0.1") == true || candidateStr?.Contains(" ::1 ") == true)
        {
            _logger.LogDebug("Skipping loopback remote candidate: {C}", candidateStr);
            return;
        }

        // Resolve mDNS .local candidates via DNS (Windows 11 generates these)
        if (candidateStr?.Contains(".local", StringComparison.OrdinalIgnoreCase) == true)
        {
            candidateStr = await ResolveMdnsCandidateAsync(candidateStr);
        }

        string sdpMid = candidateElement.TryGetProperty("sdpMid", out var mid) ? mid.GetString() : "0";
        int sdpMLineIndex = candidateElement.TryGetProperty("sdpMLineIndex", out var idx) ? idx.GetInt32() : 0;

        _pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidateStr,
            sdpMid = sdpMid,
            sdpMLineIndex = (ushort)sdpMLineIndex
        });
    }

    /// <summary>
    /// Replaces the first .local token that resolves to an IPv4 address and returns the
    /// space-joined string; an unresolved name is logged and the next token is tried. For a host
    /// candidate naming host-a.local, a lookup that yields an IPv4 address gives the same line with
    /// that address in its place. If nothing resolves, the input is returned unchanged.
    /// </summary>
    private async Task<string> ResolveMdnsCandidateAsync(string candidateStr)
    {
        // The IP field of an ICE candidate may be a .local hostname (mDNS)
        var parts = candidateStr.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            {
                string hostname = parts[i];
                try
                {
                    var addrs = await Dns.GetHostAddressesAsync(hostname);
                    var ipv4 = Array.Find(addrs, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ipv4 != null)
                    {
                        _logger.LogInformation("Resolved mDNS candidate {Host} -> {Ip}", hostname, ipv4);
                        parts[i] = ipv4.ToString();
                        return string.Join(' ', parts);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Could not resolve mDNS candidate {Host}: {Ex}", hostname, ex.Message);
                }
            }
        }
        return candidateStr;
    }

    /// <summary>
    /// Polls the game window every second. A missing window with a living process is treated as
    /// temporary; a missing window with no process counts failures, and the second consecutive
    /// failure pauses video, tells the client the game closed and raises OnGameProcessLost once. A
    /// present window is kept restored and topmost when ForceToFocus is set, and bounds changes
    /// above 5 px restart capture on the new rectangle.
    /// </summary>
    private async Task MonitorWindowAsync(CancellationToken ct)
    {
        var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());

        // Counts consecutive polls that found neither window nor process, roughly one per second.
        int consecutiveFails = 0;
        bool videoPausedForRestart = false;  // guard so we only send status_message once

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000, ct);
                GameWindowInfo currentInfo = (_selectedPid > 0
                    ? wm.GetWindowInfoByPid(_selectedPid)
                    : wm.GetWindowInfo(_gameProcessName));
                if (currentInfo == null)
                {
                    // Process might be alive but window hidden during a transition —
                    // treat the window as "hidden, will reappear" and keep capturing.
                    if (IsGameProcessAlive())
                        continue;

                    // Not advanced while the process is still alive, so a hidden window of a
                    // running game never triggers the restart.
                    consecutiveFails++;
                    if (consecutiveFails == 1)
                        _logger.LogWarning("Game process gone — waiting up to ~1 s before triggering restart");

                    // Send status_message exactly once on confirmed absence so the
                    // client knows to reconnect.
                    if (consecutiveFails == 2 && !videoPausedForRestart)
                    {
                        // The guard keeps the third and later failing polls from notifying again;
                        // it clears when the window returns.
                        videoPausedForRestart = true;
                        _videoPaused = true;
                        _logger.LogWarning("Game process confirmed gone — video paused, requesting restart via launcher");
                        try
                        {
                            await _sendToClient(JsonSerializer.Serialize(
                                new { t = "status_message", msg = "Game is closed, please reconnect" }));
                        }
                        catch { }
                        // Raised on the thread pool so polling continues while the owner restarts
                        // the game.
                        _ = Task.Run(async () =>
                        {
                            try { if (OnGameProcessLost != null) await OnGameProcessLost.Invoke(); }
                            catch (Exception ex) { _logger.LogWarning(ex, "OnGameProcessLost callback failed"); }
                        });
                    }

                    continue;
                }

                // Window is back — reset fail counter
                consecutiveFails = 0;
                // Window back: counters reset, so a later disappearance is reported again.
                videoPausedForRestart = false;

                // Keep the game window restored and topmost while streaming
                if (currentInfo != null && IsConnected && _config.ForceToFocus)
                {
                    if (NativeInterop.IsIconic(currentInfo.Hwnd))
                    {
                        wm.BringToForeground(currentInfo.Hwnd);
                        // Re-read bounds after restoring the window.
                        currentInfo = _selectedPid > 0
                            ? wm.GetWindowInfoByPid(_selectedPid)
                            : wm.GetWindowInfo(_gameProcessName);
                    }
                    else if (!wm.IsTopmost(currentInfo.Hwnd))
                    {
                        // The flags keep position, size and activation unchanged; only the z-order
                        // becomes topmost.
                        NativeInterop.SetWindowPos(currentInfo.Hwnd, NativeInterop.HWND_TOPMOST,
                            0, 0, 0, 0, NativeInterop.SWP_NOMOVE | NativeInterop.SWP_NOSIZE | NativeInterop.SWP_NOACTIVATE);
                    }
                }
                // The re-read after restoring may find no window, in which case this poll ends
                // here.
                if (currentInfo == null) continue;

                // Small moves (≤5px) only update the cached info and injector, without a capture restart.
                if (_gameWindowInfo != null && !IsBoundsChangedSignificantly(_gameWindowInfo.ClientBounds, currentInfo.ClientBounds))
                {
                    // Small shifts are tracked without a restart: client bounds going from 100,100
                    // 1280x720 to 103,100 1280x720 move no value by more than 5 px.
                    _gameWindowInfo = currentInfo;
                    _inputInjector?.UpdateGameWindow(currentInfo);
                    continue;
                }

                // Bounds changed significantly: restart capture on the new rect.
                _logger.LogDebug("Game window changed: hwnd=0x{Hwnd:X} client={Bounds}",
                    currentInfo.Hwnd, currentInfo.ClientBounds);
                // Also reached when no window was cached (full-screen capture), so a window that
                // appears later moves capture onto it.
                _gameWindowInfo = currentInfo;
                _inputInjector?.UpdateGameWindow(currentInfo);

                // Awaited, so the monitor does not poll again until the restart finishes or is
                // skipped.
                await RestartCaptureAsync(currentInfo.ClientBounds);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>True if the game process (by PID or exe name) still exists — even if hidden.</summary>
    private bool IsGameProcessAlive()
    {
        if (_selectedPid > 0)
        {
            try
            {
                // GetProcessById throws when no process has this PID, which reads as gone.
                // Mono still finds a child this process started after it exited, hence HasExited.
                return !Process.GetProcessById(_selectedPid).HasExited;
            }
            catch { return false; }
        }
        if (string.IsNullOrWhiteSpace(_gameProcessName)) return false;
        // Without a PID, a process with the configured name counts only if its main module path
        // equals GameExecutable ignoring case; a process whose module cannot be read counts as not
        // matching.
        return Process.GetProcessesByName(_gameProcessName).Any(p =>
        {
            try
            {
                return p.MainModule?.FileName?.Equals(_config.GameExecutable, StringComparison.OrdinalIgnoreCase) ?? false;
            }
            catch { return false; }
        });
    }


    /// <summary>
    /// Every 30 s checks that the game process has a connection to PrivateConfig.GameServerIp.
    /// Three failed checks in a row send a termination message, raise OnSessionEnded and end the
    /// loop; a successful check resets the count.
    /// </summary>
    private async Task MonitorServerConnectionAsync(CancellationToken ct)
    {
        int consecutiveFails = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(30_000, ct);
                int pid = _selectedPid;
                // Without a selected PID the first process whose main module matches
                // GameExecutable is used; if none exists the tick is skipped without counting as a
                // failure.
                if (pid == 0)
                {
                    var proc = Process.GetProcessesByName(_gameProcessName)
                        .FirstOrDefault(p => { try { return p.MainModule?.FileName?.Equals(_config.GameExecutable, StringComparison.OrdinalIgnoreCase) ?? false; } catch { return false; } });
                    if (proc == null) continue;
                    pid = proc.Id;
                }

                bool connected = ProcessManager.IsProcessConnectedToServer(pid, PrivateConfig.GameServerIp);
                if (connected) { consecutiveFails = 0; continue; }

                consecutiveFails++;
                const int threshold = 3; // 3 × 30s = ~90s before ending relay
                _logger.LogWarning("Server connection check failed ({Fails}/{Threshold}) — PID {Pid} not connected to {Ip}", consecutiveFails, threshold, pid, PrivateConfig.GameServerIp);

                if (consecutiveFails >= threshold)
                {
                    _logger.LogError("Game is not connected to the official server ({Ip}) — terminating stream", PrivateConfig.GameServerIp);
                    await _sendToClient(JsonSerializer.Serialize(new { t = "status_message", msg = "Stream terminated: not connected to official server" }));
                    _ = Task.Run(async () =>
                    {
                        try { if (OnSessionEnded != null) await OnSessionEnded.Invoke(); }
                        catch (Exception ex) { _logger.LogWarning(ex, "OnSessionEnded callback failed"); }
                    });
                    // The loop stops after ending the session, so the termination message is sent
                    // only once.
                    break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogDebug(ex, "MonitorServerConnectionAsync tick error"); }
        }
    }

    /// <summary>
    /// Replaces the running ScreenCapture with a new one on newBounds. Only one restart runs at a
    /// time; a call made while another holds the lock returns at once. In the first 30 s of a
    /// session, restarts closer than 5 s apart are skipped. forceSoftware, or an earlier encoder
    /// failure, initialises the new capture with forceVerySlowPreset.
    /// </summary>
    private async Task RestartCaptureAsync(Rectangle newBounds, bool forceSoftware = false)
    {
        if (!await _restartLock.WaitAsync(0))
        {
            _logger.LogDebug("Capture restart skipped — another restart already in progress");
            return;
        }
        try
        {
            double elapsed = (DateTime.UtcNow - _sessionStartTime).TotalSeconds;

            // During the first 30 seconds restarts are rate-limited by the cooldown
            // (early loading-screen size changes); afterwards any size change restarts immediately.
            if (elapsed < 30.0)
            {
                // For example, 12 s into the session with the last restart at 9 s, 3000 ms have
                // passed, under 5000, so this call is skipped; at 35 s no cooldown applies at all.
                double ms = (DateTime.UtcNow - _lastCaptureRestartTime).TotalMilliseconds;
                if (ms < CaptureRestartCooldownMs)
                {
                    _logger.LogDebug("Capture restart skipped [{ElapsedSecs:F1}s]: cooldown active ({RemainingMs:F0}ms remaining)",
                        elapsed, CaptureRestartCooldownMs - ms);
                    return;
                }
            }
            // Recorded before the restart work, so a restart that then throws still counts toward
            // the cooldown.
            _lastCaptureRestartTime = DateTime.UtcNow;

            _logger.LogInformation("Capture restart triggered [{ElapsedSecs:F1}s]: {Bounds} (forceSoftware={Force})",
                elapsed, newBounds, forceSoftware);

            // Cancels the token the old capture was started with, then waits 500 ms before
            // stopping and disposing it; stop or dispose errors are logged and the restart
            // continues.
            _captureCts.Cancel();
            await Task.Delay(500);
            try
            {
                if (_capture is not null)
                {
                    await _capture.StopAsync();
                    _capture.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Capture stop/dispose error (non-fatal)");
            }
            // The new token source must exist before StartAsync below, since the cancelled one
            // cannot be reused.
            _captureCts = new CancellationTokenSource();

            _capture = new ScreenCapture(_config, _loggerFactory.CreateLogger<ScreenCapture>());
            var source = _capture.Initialise(newBounds,
                forceVerySlowPreset: forceSoftware || _hardwareEncoderFailed);
            _captureRect = _capture.Bounds;

            // Re-apply an adapted bitrate that differs from the configured default.
            if (_currentBitrateKbps > 0 && _currentBitrateKbps != _config.VideoBitrateKbps)
                _capture.SetBitrateKbps(_currentBitrateKbps);
            // Pins the new source to the H.264 format chosen at setup, as the first source was.
            source.SetVideoSourceFormat(_h264Format);

            // The handler is attached to the new source only; the old source was disposed above.
            WireVideoSource(source);

            await _capture.StartAsync(_captureCts.Token);
            _captureStartedAt = DateTime.UtcNow;  // reset soft-timeout clock for the new capture
            // Back to MinValue so QualityAdaptorAsync watches the new capture with its zero-frame
            // check until the first frame arrives.
            _lastEncodedFrameTime = DateTime.MinValue;
        }
        finally
        {
            _restartLock.Release();
        }
    }

    /// <summary>Subscribes to the video source's encoded-sample event with the standard handler.
    /// Shared by the initial start and RestartCaptureAsync.</summary>
    private void WireVideoSource(FFmpegVideoSource videoSource)
    {
        // Each encoded frame is forwarded with its RTP duration; frames arriving while not
        // connected are dropped without touching the timestamp.
        videoSource.OnVideoSourceEncodedSample += (uint durationRtpUnits, byte[] sample) =>
        {
            // Frames held back while the video is paused still update the timestamp: the encoder is
            // alive, so QualityAdaptorAsync's stall checks must not restart it.
            if (!IsConnected) return;
            var now = DateTime.UtcNow;
            // The first frame after a start measures against MinValue and gets a huge gap, which
            // is why gap warnings wait until after the fifth frame.
            double gapMs = (now - _lastEncodedFrameTime).TotalMilliseconds;
            _lastEncodedFrameTime = now;
            if (_videoPaused) return;

            int count = Interlocked.Increment(ref _encodedFrameCount);
            // For example frame 40 arriving 180 ms after frame 39 logs a warning; otherwise every
            // 30th frame logs progress.
            if (count > 5 && gapMs > 100)
                _logger.LogWarning("Frame gap {Gap:F0}ms (expected ~33ms) — frame #{Count}, size={Size}B",
                    gapMs, count, sample.Length);
            else if (count % 30 == 0)
                _logger.LogInformation("Streaming video...");

            _pc?.SendVideo(durationRtpUnits, sample);
        };
    }

    /// <summary>
    /// True when any of X, Y, width or height differs by more than 5 px; a difference of exactly 5
    /// is not significant.
    /// </summary>
    private static bool IsBoundsChangedSignificantly(Rectangle old, Rectangle @new)
    {
        return Math.Abs(old.X - @new.X) > 5
            || Math.Abs(old.Y - @new.Y) > 5
            || Math.Abs(old.Width - @new.Width) > 5
            || Math.Abs(old.Height - @new.Height) > 5;
    }

    // Sends a ping every 5 seconds; the client's pong is used to measure RTT.
    private async Task PingLoopAsync(CancellationToken ct)
    {
        // Ticks while disconnected or without a channel are skipped; the first ping goes out 5 s
        // after the loop starts.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(5000, ct);
                if (!IsConnected || _inputChannel is null) continue;
                // ts is the current UTC tick count, which the pong handlers subtract from their
                // own current ticks to get RTT.
                long ts = DateTime.UtcNow.Ticks;
                _inputChannel.send(JsonSerializer.Serialize(new { t = "ping", ts }));
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    // ── Quality adaptor ──────────────────────────────────────────────────
    // Runs every second: sends stream_stats, detects capture starvation or a silent encoder
    // failure, and forces a keyframe on high loss. Every 4 seconds it adapts bitrate from
    // FractionLost (0-255):
    //   - >30% loss → -40% bitrate, floor 400 kbps
    //   - >10% loss → -20% bitrate, floor 400 kbps
    //   - zero loss on 3 consecutive checks → +20% bitrate, cap at configured max
    private async Task QualityAdaptorAsync(CancellationToken ct)
    {
        // cleanTicks counts consecutive zero-loss adaptation checks, not seconds; reportTick
        // counts connected seconds toward the next check.
        int cleanTicks = 0;
        int reportTick = 0;
        // Makes the high-loss keyframe edge-triggered: one request per stretch of loss above 128.
        bool lastWasHighLoss = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000, ct);
                if (!IsConnected)
                {
                    // While disconnected both counters restart, so after recovery it takes 4
                    // connected seconds to adapt again and 3 clean checks to step up.
                    cleanTicks = 0;
                    reportTick = 0;
                    continue;
                }

                reportTick++;
                // Stats go out every connected second, independent of the 4-second adaptation
                // cycle.
                SendStreamStats();

                // Stall check: frames have flowed since the last start but the newest one is over
                // 5 s old.
                if (IsConnected && _captureStarted && _lastEncodedFrameTime != DateTime.MinValue)
                {
                    double age = (DateTime.UtcNow - _lastEncodedFrameTime).TotalSeconds;
                    if (age > 5.0)
                    {
                        _logger.LogWarning("No video frames for {Age:F1}s — gdigrab starvation detected, restarting capture", age);
                        // Moving the timestamp forward stops the following ticks from
                        // re-triggering while the restart runs; another attempt needs a further 5
                        // s without frames. A completed restart sets the timestamp back to
                        // MinValue, handing later checks to the zero-frame branch.
                        _lastEncodedFrameTime = DateTime.UtcNow;
                        // Falls back to _captureRect, the rectangle the running capture was
                        // started on (the whole screen when no game window was found).
                        Rectangle bounds = _gameWindowInfo?.ClientBounds ?? _captureRect;
                        // A zero-sized rectangle skips the restart; the restart runs on the thread
                        // pool so this loop keeps ticking.
                        if (bounds.Width > 0 && bounds.Height > 0)
                            _ = Task.Run(() => RestartCaptureAsync(bounds, false));
                    }
                }
                else if (IsConnected && _captureStarted && _captureStartedAt != DateTime.MinValue && _lastEncodedFrameTime == DateTime.MinValue)
                {
                    // Zero-frame check: capture started but no frame has arrived. It acts once the
                    // start is more than 5 s old and at most once every 15 s.
                    if ((DateTime.UtcNow - _lastZeroFramesFallbackAt).TotalSeconds > 15.0)
                    {
                        double sinceStart = (DateTime.UtcNow - _captureStartedAt).TotalSeconds;
                        if (sinceStart > 5.0)
                        {
                            _logger.LogWarning("Zero video frames {Age:F1}s after capture start — encoder silent failure, restarting with libx264", sinceStart);
                            // Nothing in this class clears the flag, so every later restart also
                            // uses forceVerySlowPreset.
                            _hardwareEncoderFailed = true;
                            _lastZeroFramesFallbackAt = DateTime.UtcNow;
                            // Resetting the start time makes any following attempt wait another 5
                            // s on top of the 15-second limit.
                            _captureStartedAt = DateTime.UtcNow;
                            Rectangle bounds = _gameWindowInfo?.ClientBounds ?? _captureRect;
                            if (bounds.Width > 0 && bounds.Height > 0)
                                _ = Task.Run(() => RestartCaptureAsync(bounds, true));
                        }
                    }
                }

                byte loss = _fractionLost;
                // 128/255 is just over 50 %; the keyframe is requested when loss first exceeds it
                // and re-armed once loss falls back to 128 or less.
                if (loss > 128 && !lastWasHighLoss)
                {
                    lastWasHighLoss = true;
                    _logger.LogWarning("High packet loss detected ({Loss}/255, >{Threshold}%) — forcing keyframe", loss, 50);
                    _capture?.RequestKeyframe();
                }
                else if (loss <= 128 && lastWasHighLoss)
                {
                    lastWasHighLoss = false;
                    _logger.LogInformation("Packet loss recovered (now {Loss}/255)", loss);
                }

                // Bitrate adapts only on every fourth connected second.
                if (reportTick < 4) continue;
                reportTick = 0;

                byte fractionLost = _fractionLost;
                int newBitrate = _currentBitrateKbps;
                // Above 76/255, about 30 %, the bitrate is cut by 40 %: 3000 kbps becomes 1800,
                // while 500 kbps would give 300 and is held at the 400 floor.
                if (fractionLost > 76)
                {
                    newBitrate = Math.Max(400, (int)(_currentBitrateKbps * 0.6));
                    cleanTicks = 0;
                }
                else if (fractionLost > 25)
                {
                    // Between 26 and 76 out of 255, roughly 10 to 30 %, the cut is 20 %: 3000 kbps
                    // becomes 2400.
                    newBitrate = Math.Max(400, (int)(_currentBitrateKbps * 0.8));
                    cleanTicks = 0;
                }
                else
                {
                    // Loss from 1 to 25 neither raises nor lowers the bitrate but breaks the clean
                    // streak.
                    if (fractionLost == 0) cleanTicks++;
                    else cleanTicks = 0;

                    if (cleanTicks >= 3)
                    {
                        // After three clean checks, about 12 s, the bitrate rises 20 %, capped at
                        // the client maximum or else the configured default: 2500 becomes 3000,
                        // and with a cap of 2800 it stops at 2800.
                        int cap = _maxBitrateKbps > 0 ? _maxBitrateKbps : _config.VideoBitrateKbps;
                        newBitrate = Math.Min(cap, (int)(_currentBitrateKbps * 1.2));
                        cleanTicks = 0;
                    }
                }

                // The encoder is called only when the value changes, so a bitrate already at the
                // cap is not re-sent.
                if (newBitrate != _currentBitrateKbps)
                {
                    _currentBitrateKbps = newBitrate;
                    _capture?.SetBitrateKbps(newBitrate);
                    _logger.LogInformation("Bitrate adapted → {Kbps} kbps (loss={Loss}/255)", newBitrate, fractionLost);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Sends the current bitrate, quality label, fps, loss as a 0..1 fraction, RTT and capture
    /// size; send failures are ignored so the adaptor loop continues.
    /// </summary>
    private void SendStreamStats()
    {
        if (_inputChannel is null) return;
        try
        {
            string quality = _currentBitrateKbps >= 2000 ? "HD" : _currentBitrateKbps >= 800 ? "SD" : "Low";
            string json = JsonSerializer.Serialize(new
            {
                t = "stream_stats",
                bitrateKbps = _currentBitrateKbps,
                quality,
                fps = _currentFps,
                levelIdx = _currentLevelIdx,
                loss = _fractionLost / 255.0,
                rttMs = _rttMs,
                width = _captureRect.Width,
                height = _captureRect.Height,
            });
            _inputChannel.send(json);
        }
        catch { }
    }

    // LAN mode emits any non-loopback candidate except srflx; otherwise only relay/srflx
    // candidates are offered.
    private bool IsPublicCandidate(string candidateStr)
    {
        // An empty candidate is never offered.
        if (string.IsNullOrEmpty(candidateStr)) return false;

        // LAN mode keeps host, relay and prflx candidates: a host candidate on the LAN address
        // passes, a srflx one does not.
        if (_lanMode)
        {
            // Skip loopback; accept everything else except srflx.
            if (candidateStr.Contains("127.0.0.1") || candidateStr.Contains(" ::1 ")) return false;
            if (candidateStr.Contains(" typ srflx ")) return false;
            return true;
        }

        // Outside LAN mode host candidates are dropped, so the client can reach this side only
        // through STUN-mapped or TURN-relayed addresses. The type tokens are matched with a space
        // on each side.
        return candidateStr.Contains(" typ relay ")
            || candidateStr.Contains(" typ srflx ");
    }

    /// <summary>
    /// Filters the candidate lines of an SDP through IsPublicCandidate and keeps every other line.
    /// Splitting on the newline leaves each carriage return in place, so joining with the newline
    /// restores the original CRLF endings.
    /// </summary>
    private string StripPrivateCandidatesFromSdp(string sdp)
    {
        // Keep non-candidate lines; keep candidate lines only if IsPublicCandidate accepts them
        // (relay candidates with raddr 0.0.0.0 rport 0 are checked in their cleaned form).
        var lines = sdp.Split('\n').Where(line => {
            string trimmed = line.TrimStart();
            if (!trimmed.StartsWith("a=candidate:")) return true;  // Keep non-candidate lines
            if (trimmed.Contains(" typ relay ") && trimmed.Contains("raddr 0.0.0.0 rport 0"))
            {
                trimmed = Regex.Replace(trimmed, @" raddr 0\.0\.0\.0 rport 0( |$)", " ");
            }
            return IsPublicCandidate(trimmed);
        });
        return string.Join('\n', lines);
    }

    private static string CleanCandidateString(string candidateStr)
    {
        // Remove invalid raddr/rport 0 from relay candidates
        if (candidateStr.Contains(" typ relay ") && candidateStr.Contains("raddr 0.0.0.0 rport 0"))
        {
            return Regex.Replace(candidateStr, @" raddr 0\.0\.0\.0 rport 0( |$)", " ");
        }
        return candidateStr;
    }

    /// <summary>
    /// Used only for log text; the checks run in the order host, srflx, relay, prflx, and anything
    /// else is unknown.
    /// </summary>
    private static string ExtractCandidateType(string candidateStr)
    {
        if (string.IsNullOrEmpty(candidateStr)) return "unknown";
        if (candidateStr.Contains(" typ host ")) return "host";
        if (candidateStr.Contains(" typ srflx ")) return "srflx";
        if (candidateStr.Contains(" typ relay ")) return "relay";
        if (candidateStr.Contains(" typ prflx ")) return "prflx";
        return "unknown";
    }

    /// <summary>Picks the primary routable LAN IPv4 (on an adapter with an IPv4 gateway), skipping
    /// loopback, tunnel and link-local addresses. Falls back to IPAddress.Any.</summary>
    private static IPAddress ResolveLocalIp()
    {
        // Takes the first interface in enumeration order that is up, not loopback or tunnel, and
        // has an IPv4 gateway, and returns its first IPv4 address that is neither loopback nor in
        // 169.254.x.x.
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            // Skip tunnel adapters
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

            IPInterfaceProperties props = ni.GetIPProperties();
            // A real LAN adapter has a default gateway; host-only virtual adapters have none.
            if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                continue;

            foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(ua.Address)
                    // Exclude link-local 169.254.x.x (auto-assigned when DHCP fails)
                    && !(ua.Address.GetAddressBytes()[0] == 169 && ua.Address.GetAddressBytes()[1] == 254))
                {
                    return ua.Address;
                }
            }
        }
        // Reached only when no interface qualifies; the caller then binds to the any-address.
        return IPAddress.Any;
    }

    /// <summary>Every 20 s while connected, re-creates and sends a local offer to refresh ICE bindings.</summary>
    private async Task IceKeepaliveAsync(CancellationToken ct)
    {
        // Each 20-second tick while connected creates and sets a new local offer, applies the
        // candidate filter and SAVPF rename but not the H.264 fmtp insertion, and sends it as an
        // offer message; a failed attempt is logged and the loop continues.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                if (!IsConnected || _pc is null) continue;
                _logger.LogDebug("ICE keepalive: sending fresh STUN bindings");
                try
                {
                    var keepaliveOffer = _pc.createOffer(null);
                    await _pc.setLocalDescription(keepaliveOffer);
                    string sdp = StripPrivateCandidatesFromSdp(keepaliveOffer.sdp);
                    sdp = sdp.Replace("UDP/TLS/RTP/SAVP ", "UDP/TLS/RTP/SAVPF ");
                    await _sendToClient(JsonSerializer.Serialize(new
                    {
                        type = "offer",
                        sdp  = new { type = keepaliveOffer.type.ToString().ToLower(), sdp }
                    }));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("ICE keepalive offer skipped (peer may be reconnecting): {Ex}", ex.Message);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }


    public async ValueTask DisposeAsync()
    {
        // Cancelled first so a pending 30-second disconnect timer cannot raise OnSessionEnded
        // during teardown.
        _disconnectCts?.Cancel();

        _monitorCts.Cancel();

        // Loops and any pending capture start are cancelled together, then awaited for at most 600
        // ms; a loop still running after that is left to observe its token.
        _captureCts.Cancel();
        try { await Task.WhenAny(Task.WhenAll(_monitorWindowTask, _playerInfoTask, _qualityAdaptorTask, _pingTask, _iceKeepaliveTask), Task.Delay(600)); }
        catch { }

        // A further 500 ms pause before stopping capture, the same settle delay
        // RestartCaptureAsync uses before stopping the old capture.
        await Task.Delay(500);
        try
        {
            if (_capture is not null)
                await _capture.StopAsync();
        }
        catch { }
        // Audio is closed after capture stops; each teardown step has its own try so one failure
        // does not skip the rest.
        try
        {
            if (_audioSource is not null)
                await _audioSource.CloseAudio();
        }
        catch { }
        try { _capture?.Dispose(); } catch { }
        // The peer connection is closed and disposed last, after the media producers have stopped.
        try { _pc?.close(); } catch { }
        try { _pc?.Dispose(); } catch { }
    }
}
