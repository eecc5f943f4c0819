/*
 * Connects this desktop agent to a signaling backend over a WebSocket and reconnects after a fixed
 * five-second countdown. It then acts on JSON messages from the backend that launch, list, select
 * and close game instances and that set up WebRTC stream sessions. StartAsync runs
 * ConnectWithRetryAsync. That loop waits for a stored login token, builds a SignalingClient,
 * fetches TURN credentials, and announces idle status, the running instances and the network
 * addresses. Each incoming message is logged by OnMessageReceived and then handled by
 * HandleMessageAsync under _msgLock, so messages are processed one at a time in arrival order. An
 * offer, a selected PID or ICE candidates can arrive before the game or session exists; these wait
 * in pending fields until HandleOfferAsync or the start flow uses them. Long launches run on
 * background tasks that stop, restart and a new start can cancel through _gameOpsCts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed class AgentService : IDisposable
{
    /// <summary>
    /// One client shared by the TURN credential request and the public IP lookup. Its 5-second
    /// timeout makes a slow endpoint throw, and both callers catch that and go on without the
    /// result.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    private readonly AgentConfiguration _config;
    private readonly ILogger<AgentService> _logger;
    private readonly ILogger<SignalingClient> _signalingLogger;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Identifier from AgentIdentity.GetOrCreate, read once in the constructor. It is sent when the
    /// SignalingClient is built and is added to every status_message.
    /// </summary>
    private readonly string _agentId;
    private SignalingClient? _signalingClient;
    private StreamSession? _streamSession;
    private string? _pendingOfferSdp;         // Saved while game is starting
    private int   _pendingSelectedPid = 0;    // User-selected instance PID (saved if sent before offer)
    private readonly ProcessManager _processManager;
    /// <summary>
    /// Replaced on every StartAsync. Cancelling it through Stop or Dispose ends the reconnect loop
    /// and also ends the 15-second ICE watchdogs that HandleOfferAsync starts.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Covers one game start attempt. Control start, stop and restart cancel it and make a new one,
    /// so an update or launch still running on a background task sees its token cancelled and
    /// returns before it reports an outdated result.
    /// </summary>
    private CancellationTokenSource _gameOpsCts = new CancellationTokenSource();
    /// <summary>
    /// Held for the whole of HandleMessageAsync, so only one backend message is handled at a time.
    /// Work that a handler moves to Task.Run runs outside this lock and can overlap later messages.
    /// </summary>
    private readonly SemaphoreSlim _msgLock = new(1, 1);
    private readonly SemaphoreSlim _offerProcessingSemaphore = new(1, 1);  // Only 1 offer processed at a time
    private readonly List<string> _pendingIceJson = new();  // ICE candidates buffered before StreamSession exists
    private bool _lanModeRequested = false;       // Set true when app sends set_ice_mode "lan"; consumed per offer
    private int _pendingMaxBitrateKbps = 0;        // Set when app sends set_bitrate; applied on next session creation
    private string? _userToken;
    private (string, string, string)? _turnCredentials;  // (url, username, credential) fetched from backend at startup
    /// <summary>
    /// Optional. When it is null, control start skips the pre-launch update check and goes straight
    /// to the launch.
    /// </summary>
    private readonly GameUpdater? _gameUpdater;

    /// <summary>
    /// Changed only through RaiseConnectionState, which keeps this property, ConnectionRetryIn and
    /// the event in step.
    /// </summary>
    public AgentConnectionState CurrentConnectionState { get; private set; } = AgentConnectionState.Disconnected;
    /// <summary>
    /// Uses the machine name when no agent name is configured. It is evaluated on every read, so a
    /// changed name is used at the next connection attempt.
    /// </summary>
    private string _agentName => !string.IsNullOrEmpty(_config.AgentName) ? _config.AgentName : Environment.MachineName;
    /// <summary>
    /// Seconds left in the reconnect countdown: 5 down to 1 during backoff, and 0 in every other
    /// state.
    /// </summary>
    public int ConnectionRetryIn { get; private set; } = 0;
    /// <summary>
    /// Invoked synchronously on the thread that calls RaiseConnectionState, with the new state and
    /// the countdown seconds.
    /// </summary>
    public event Action<AgentConnectionState, int>? ConnectionStateChanged;
    /// <summary>
    /// Raised after a remote launch returns a valid PID, together with MinimizeLauncherRequested,
    /// so the host UI can move out of the way of the new game window.
    /// </summary>
    public event Action? MinimizeAgentPanelRequested;
    public event Action? MinimizeLauncherRequested;

    /// <summary>
    /// Both properties are set before the event fires, so a handler that reads them back sees the
    /// same values it was given.
    /// </summary>
    private void RaiseConnectionState(AgentConnectionState state, int retryIn = 0)
    {
        CurrentConnectionState = state;
        ConnectionRetryIn = retryIn;
        ConnectionStateChanged?.Invoke(state, retryIn);
    }

    /// <summary>
    /// The game_state message goes out only while the client is connected, but the log line is
    /// written in every case. A logged state therefore does not prove the app received it.
    /// </summary>
    private async Task SendGameStateAsync(string state)
    {
        if (_signalingClient is { IsConnected: true })
            await _signalingClient.SendRawAsync(
                JsonSerializer.Serialize(new { type = "game_state", state })!);
        _logger.LogInformation("Game state → app: {State}", state);
    }

    /// <summary>
    /// Dropped without notice when there is no client or it is disconnected. The agentId field lets
    /// the backend tell which agent the text came from.
    /// </summary>
    private async Task SendStatusMessageAsync(string message)
    {
        if (_signalingClient is { IsConnected: true })
            await _signalingClient.SendRawAsync(
                JsonSerializer.Serialize(new { type = "status_message", message, agentId = _agentId })!);
    }

    /// <summary>
    /// Writes the message to the information log and then sends it through SendStatusMessageAsync.
    /// </summary>
    private async Task SendProgressAsync(string message)
    {
        _logger.LogInformation("Progress → app: {Msg}", message);
        await SendStatusMessageAsync(message);
    }

    /// <summary>
    /// Translates raw updater/launcher progress messages into plain Spanish for the
    /// app end-user. The terse "[DOWNLOAD] ...%" / "[EXTRACT] ..." / "[APPLY] ..."
    /// prefixes are never shown to users.
    /// </summary>
    private static string HumanizeProgress(string raw, int pct)
    {
        // The prefix checks are case-sensitive. Example: raw "[DOWNLOAD] 42%" with pct 42 returns
        // the download text with "(42%)". With pct 0 the percentage is left out. Text that matches
        // no case is returned unchanged.
        if (raw.StartsWith("[DOWNLOAD]"))
            return pct > 0 ? $"Descargando actualización ({pct}%)..." : "Descargando actualización...";
        if (raw.StartsWith("[EXTRACT]")) return "Descomprimiendo archivos...";
        if (raw.StartsWith("[APPLY]"))   return "Instalando archivos...";
        if (raw == "Game is up-to-date")  return "Juego al día ✓";
        return raw;
    }

    /// <summary>
    /// Handles the launcher's progress event. The send runs as a fire-and-forget task so the code
    /// raising the event never waits on the network, and any send failure is swallowed.
    /// </summary>
    private void OnLauncherUpdateProgress(string message)
    {
        _ = Task.Run(async () => { try { await SendStatusMessageAsync(message); } catch { } });
    }

    // ──────────────────────────────────────────────────────────────────────────

    public AgentService(AgentConfiguration config, ILoggerFactory loggerFactory, GameUpdater? gameUpdater = null)
    {
        _config        = config;
        _loggerFactory = loggerFactory;
        _logger        = loggerFactory.CreateLogger<AgentService>();
        _signalingLogger = loggerFactory.CreateLogger<SignalingClient>();
        // ProcessManager gets the same configuration and its own logger. It launches and stops the
        // game, tracks whether the game is running, and stores the game resolution.
        _processManager = new ProcessManager(config, loggerFactory.CreateLogger<ProcessManager>());
        // Read or created once per service instance, so every reconnect registers with the same
        // id.
        _agentId        = AgentIdentity.GetOrCreate();
        _gameUpdater    = gameUpdater;

        _logger.LogInformation("Agent identity: \"{Name}\" ({Id})", _agentName, _agentId);
    }


    /// <summary>Disconnects the signaling client immediately so the next connection
    /// retry fires without waiting for the current RunAsync loop to exit.</summary>
    public void ForceReconnect() => _signalingClient?.Dispose();

    /// <summary>Stops both WebRTC streaming and WebSocket connection.</summary>
    public async Task StopStreamingAsync()
    {
        // The field is cleared before the await so that, during teardown, code that compares
        // _streamSession with its own session sees that this session is no longer current.
        if (_streamSession is not null)
        {
            var session = _streamSession;
            _streamSession = null;
            await session.DisposeAsync();
            _logger.LogInformation("WebRTC streaming stopped");
        }

        // NOTE: not sending status message - signaling client is shutting down
        // Unity app will detect disconnection and kick back to connections screen
    }

    public async Task StartAsync()
    {
        // A new token source on each start lets a service that was stopped earlier be started
        // again with a token that is not cancelled.
        _cts = new CancellationTokenSource();
        // Returns only after the token is cancelled, because ConnectWithRetryAsync keeps looping
        // until then.
        await ConnectWithRetryAsync(_cts.Token);
    }

    // ── Connection ─────────────────────────────────────────────────────────

    private async Task ConnectWithRetryAsync(CancellationToken ct)
    {
        // Each pass is one connection attempt: wait for a token, connect, announce state, hold the
        // connection open, and then count down five seconds before the next pass.
        while (!ct.IsCancellationRequested)
        {
            // The token is read again on every attempt, so a logout or a new login between
            // attempts takes effect at the next attempt.
            var userToken = SecureStorage.LoadToken();
            if (string.IsNullOrEmpty(userToken))
            {
                RaiseConnectionState(AgentConnectionState.WaitingForLogin, 0);
                // Polls storage every 500 ms. ContinueWith absorbs the cancellation thrown by
                // Delay, so shutdown ends this wait through the loop condition. The continue below
                // then returns to the outer loop, which also checks the token.
                while (string.IsNullOrEmpty(SecureStorage.LoadToken()) && !ct.IsCancellationRequested)
                    await Task.Delay(500, ct).ContinueWith(_ => { }); // absorb cancel
                continue;
            }

            try
            {
                // Reported before any cleanup or network work, so the UI shows Connecting for the
                // whole handshake.
                RaiseConnectionState(AgentConnectionState.Connecting, 0);

                // Clean up any stale session before reconnecting - fire-and-forget, must not block reconnection
                if (_streamSession is not null)
                {
                    // Disposal runs on a background task so a slow teardown cannot hold up the new
                    // connection. The field is cleared first so no new message reaches the old
                    // session.
                    var stale = _streamSession;
                    _streamSession        = null;
                    _ = Task.Run(() => stale.DisposeAsync().AsTask());
                }
                // The pending offer, PID and ICE candidates belong to the old connection. They are
                // cleared so they are not applied to a session negotiated over the new one.
                _pendingOfferSdp      = null;
                _pendingSelectedPid   = 0;
                _pendingIceJson.Clear();

                // Disposes the previous client, if any, before a new one is built. On the first
                // attempt there is none.
                _signalingClient?.Dispose();

                // Read from the process environment on every attempt. An empty string is passed
                // when the variable is not set.
                var agentSecret = Environment.GetEnvironmentVariable("AGENT_SECRET") ?? string.Empty;
                _signalingClient = new SignalingClient(
                    PrivateConfig.BackendUrl,
                    userToken,
                    agentSecret,
                    _agentId,
                    _agentName,
                    _signalingLogger);

                // The handler is attached before ConnectAsync, so messages that arrive as soon as
                // the socket opens reach OnMessageReceived.
                _signalingClient.MessageReceived += OnMessageReceived;
                await _signalingClient.ConnectAsync(ct);

                // Surface launcher self-update progress to backend → Flutter UI
                if (LauncherForm.Current != null)
                {
                    // Removing the handler before adding it keeps a single subscription across
                    // reconnects. Without this, every reconnect would add another copy and each
                    // progress message would be sent that many times.
                    LauncherForm.Current.OnUpdateProgressChanged -= OnLauncherUpdateProgress;
                    LauncherForm.Current.OnUpdateProgressChanged += OnLauncherUpdateProgress;
                }

                // Stored only after ConnectAsync has succeeded, so it is the token of the current
                // live connection.
                _userToken = userToken;

                // Fetch TURN credentials from backend now that we're authenticated
                await FetchTurnCredentialsAsync(userToken);

                // Announce order on every connect: idle status, then instance_list and game_state
                // when an executable is configured, then agent_info. Only after all of these does
                // the local state become Connected.
                await _signalingClient.SendStatusAsync("idle", ct);
                _logger.LogInformation("Agent ready — status: idle");

                // Send instance list (already running) + agent network info
                if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                {
                    // Instances are matched by the executable name without its extension, with the
                    // full path passed as well.
                    var exeName  = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                    var wm       = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                    var instances = wm.GetAllInstances(exeName, _config.GameExecutable);
                    var instanceList = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                    await _signalingClient.SendRawAsync(
                        JsonSerializer.Serialize(new { type = "instance_list", instances = instanceList }));
                    _logger.LogInformation("Sent instance_list: {Count} running instance(s)", instanceList.Count);

                    // One or more running instances gives "ready"; none gives "no_game".
                    var initState = instances.Count > 0 ? "ready" : "no_game";
                    await SendGameStateAsync(initState);
                }

                // Both lookups fail quietly: the IP list can be empty and the public IP can be an
                // empty string, and agent_info is still sent.
                var lanIps    = GetAllLocalIps();
                var publicIp  = await GetPublicIpAsync();
                _logger.LogInformation("Agent IPs — LANs: {Lans}  Public: {Pub}",
                    string.Join(", ", lanIps), publicIp);
                await _signalingClient.SendRawAsync(
                    JsonSerializer.Serialize(new { type = "agent_info", lanIps = lanIps, publicIp = publicIp }));

                // Reached only when every announce step above has finished without throwing.
                RaiseConnectionState(AgentConnectionState.Connected, 0);

                // Hold the connection open. Cancellation token breaks us out in < 100 ms.
                // IsConnected flips false when WebSocket dies → exit loop → backoff → retry.
                while (_signalingClient.IsConnected && !ct.IsCancellationRequested)
                    await Task.Delay(1000, ct);

                // Reached when the socket reports it is no longer connected. The backoff below is
                // fixed at 5 seconds, which matches the number in this log line.
                _logger.LogWarning("Disconnected. Reconnecting in {Delay}s...", 5);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the connect or while the connection is held open ends the
                // loop permanently. Waits that use ContinueWith absorb their cancellation and
                // never arrive here.
                RaiseConnectionState(AgentConnectionState.Disconnected);
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a refused connection or a send error, falls through
                // to the backoff and another attempt.
                _logger.LogError(ex, "Connection error. Retrying in {Delay}s...", 5);
            }

            // Fixed 5s backoff with countdown
            if (!ct.IsCancellationRequested)
            {
                // Example trace: Connecting is raised with 5, 4, 3, 2 and 1, one second apart, and
                // then the outer loop starts a new attempt. If cancelled during the countdown, the
                // loop condition stops it without throwing.
                for (var delay = 5; delay > 0 && !ct.IsCancellationRequested; delay--)
                {
                    RaiseConnectionState(AgentConnectionState.Connecting, delay);
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ContinueWith(_ => { });
                }
            }
        }
    }

    // ── Message Routing ────────────────────────────────────────────────────

    private void OnMessageReceived(string json)
    {
        // This pass only builds a log line. A parse failure, or a field of an unexpected type
        // making a helper throw, is swallowed here, and the message is still handed to
        // HandleMessageAsync below.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("type", out var typeStr))
            {
                var type = typeStr.GetString() ?? "unknown";
                // Turns each known type into a short readable label. Unknown types are logged by
                // their raw type name.
                var detail = type switch
                {
                    "ice"             => ExtractIceDetail(root),
                    "offer"           => "WebRTC offer",
                    "answer"          => "WebRTC answer",
                    "control"         => ExtractControlDetail(root),
                    "select_instance" => ExtractPidDetail(root, "instance selection"),
                    "close_instance"  => ExtractPidDetail(root, "close request"),
                    "open_instance"   => "new instance request",
                    "list_instances"  => "instance list request",
                    "set_ice_mode"    => ExtractIceModeDetail(root),
                    "set_bitrate"     => ExtractBitrateDetail(root),
                    "status"          => ExtractStatusDetail(root),
                    _                 => type,
                };
                _logger.LogInformation("Message received: {Detail}", detail);
            }
        }
        catch { }

        // Fire-and-forget, so the receive callback returns at once. HandleMessageAsync then waits
        // its turn on _msgLock and logs its own errors.
        _ = HandleMessageAsync(json);
    }

    private static string ExtractIceDetail(JsonElement root)
    {
        // Reads the foundation from candidate text of the form "candidate:<foundation> ...".
        // Example: "candidate:842163049 1 udp ..." is logged as "connection request (842163049)".
        // A foundation that does not parse as an int gives the plain label.
        if (root.TryGetProperty("candidate", out var cand) &&
            cand.TryGetProperty("candidate", out var candStr))
        {
            var parts = (candStr.GetString() ?? "").Split(' ');
            if (parts.Length > 0 && int.TryParse(parts[0].Replace("candidate:", ""), out var foundation))
                return $"connection request ({foundation})";
        }
        return "connection request";
    }

    private static string ExtractControlDetail(JsonElement root) =>
        root.TryGetProperty("action", out var action) ? $"control ({action.GetString()})" : "control";

    /// <summary>
    /// GetInt32 throws when pid is not a 32-bit integer. OnMessageReceived catches that, and only
    /// the log line is lost.
    /// </summary>
    private static string ExtractPidDetail(JsonElement root, string label) =>
        root.TryGetProperty("pid", out var pid) ? $"{label} (PID {pid.GetInt32()})" : label;

    private static string ExtractIceModeDetail(JsonElement root) =>
        root.TryGetProperty("mode", out var m) ? $"Network mode ({m.GetString()})" : "Network mode";

    private static string ExtractBitrateDetail(JsonElement root) =>
        root.TryGetProperty("bitrateKbps", out var br) ? $"bitrate setting ({br.GetInt32()} kbps)" : "bitrate setting";

    private static string ExtractStatusDetail(JsonElement root) =>
        root.TryGetProperty("state", out var s) ? $"status update ({s.GetString()})" : "status update";

    private async Task HandleMessageAsync(string json)
    {
        // Waits without a cancellation token. The finally block releases the lock on every path,
        // including the early return in the offer case.
        await _msgLock.WaitAsync();
        try
        {
            // The JSON is parsed again here because OnMessageReceived does not keep its parsed
            // document.
            using var doc  = JsonDocument.Parse(json);
            var root       = doc.RootElement;
            // GetProperty throws when "type" is missing. The outer catch logs that together with
            // the raw JSON.
            var type       = root.GetProperty("type").GetString();

            // Log all message types received
            var processingMsg = type switch
            {
                "answer" => "Processing WebRTC answer...",
                "kicked" => "Processing kick notification...",
                "select_instance" => $"Processing instance selection: PID {(root.TryGetProperty("pid", out var p) ? p.GetInt32() : 0)}",
                "ice" => "Processing connection request...",
                "list_instances" => "Processing instance list request...",
                "close_instance" => $"Processing instance close: PID {(root.TryGetProperty("pid", out var cp) ? cp.GetInt32() : 0)}",
                "open_instance" => "Processing new instance request...",
                "set_ice_mode" => $"Processing ICE mode: {(root.TryGetProperty("mode", out var m) ? m.GetString() : "unknown")}",
                "ping" => "Processing heartbeat...",
                "set_bitrate" => $"Processing bitrate setting: {(root.TryGetProperty("bitrateKbps", out var br) ? br.GetInt32() : 0)} kbps",
                "offer" => "Processing WebRTC offer...",
                "control" => $"Processing control: {(root.TryGetProperty("action", out var a) ? a.GetString() : "unknown")}",
                _ => $"Processing {type}..."
            };
            _logger.LogDebug("{ProcessingMsg}", processingMsg);

            switch (type)
            {
                case "offer":
                {
                    // Reads the SDP from the sdp object's own sdp field. Only when that inner
                    // value is JSON null does it read the outer sdp value as a string, with an
                    // empty string if that is null too.
                    var sdpJson = root.GetProperty("sdp");
                    sdpJson = sdpJson.GetProperty("sdp");
                    var offerSdp = sdpJson.GetString();
                    if (offerSdp == null)
                    {
                        sdpJson  = root.GetProperty("sdp");
                        offerSdp = sdpJson.GetString() ?? "";
                    }

                    _logger.LogInformation("Offer received: SDP length {Len} bytes", offerSdp.Length);

                    // Saved before the instance lookup, so a later select_instance or a finished
                    // game launch can still take it. Every branch that goes on to create a session
                    // clears it first.
                    _pendingOfferSdp = offerSdp;
                    // Candidates buffered before this offer are discarded here. Only candidates
                    // that arrive after the offer can reach the session it creates.
                    _pendingIceJson.Clear();  // Clear stale candidates from previous session

                    // Multiple instances: require user selection unless exactly 1 is running
                    if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                    {
                        var exeName   = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                        var wmOffer   = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                        // A new WindowManager is built for each lookup, so the instance list is
                        // always read fresh and never cached.
                        var instances = wmOffer.GetAllInstances(exeName, _config.GameExecutable);

                        // If app already sent a pre-selection (arrived before offer), use it directly
                        if (_pendingSelectedPid != 0 && instances.Any(i => i.Pid == _pendingSelectedPid))
                        {
                            _logger.LogInformation(
                                "Using pre-selected PID {Pid} (arrived before offer)", _pendingSelectedPid);
                            var preSelPid         = _pendingSelectedPid;
                            _pendingSelectedPid   = 0;
                            _pendingOfferSdp      = null;
                            // The one-shot LAN flag is passed to this offer and then reset, so it
                            // never carries over to a later session.
                            await HandleOfferAsync(offerSdp, preSelPid, _lanModeRequested);
                            _lanModeRequested = false;
                        }
                        else
                        {
                            // Cleared on this path whether or not the stored PID was valid.
                            _pendingSelectedPid = 0;  // No valid pre-selection; clear any stale value

                            // With two or more instances the offer stays pending and the app
                            // receives the list. The next select_instance with a live PID
                            // completes the offer through its pending-offer branch.
                            if (instances.Count > 1)
                            {
                                _logger.LogInformation(
                                    "Instance selection required ({Count} instance(s)) — sending instance_list",
                                    instances.Count);

                                // Dispose any existing session before asking the user to pick an instance
                                if (_streamSession != null)
                                {
                                    // Tearing down the old stream here means no session is
                                    // streaming while the user chooses an instance.
                                    await _streamSession.DisposeAsync();
                                    _streamSession = null;
                                }

                                var curList = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                                var curMsg  = JsonSerializer.Serialize(new { type = "instance_list", instances = curList });
                                // Sent only when a client exists. Its connection state is not
                                // checked at this point.
                                if (_signalingClient is not null)
                                    await _signalingClient.SendRawAsync(curMsg);
                            }
                            else if (instances.Count == 0)
                            {
                                // The offer stays in _pendingOfferSdp. Control start takes it once
                                // the launched game reports ready.
                                _logger.LogInformation("No game instances running — sending no_game status");
                                await SendStatusMessageAsync("No hay juego en ejecución");
                                await SendGameStateAsync("no_game");
                                // Don't create StreamSession yet - wait for user to click Start Game
                                return; // Stop here; HandleOfferAsync is called after instance selection
                            }
                            else
                            {
                                // Exactly 1 instance — auto-select, no user prompt needed
                                _pendingOfferSdp = null;
                                // With exactly one instance its PID is used directly and the user
                                // is not asked to choose.
                                await HandleOfferAsync(offerSdp, instances[0].Pid, _lanModeRequested);
                                _lanModeRequested = false;
                            }
                        }
                    }
                    else
                    {
                        // Without a configured executable there is no instance lookup. PID 0 is
                        // passed and HandleOfferAsync forwards it to the StreamSession unchanged.
                        _pendingOfferSdp = null;
                        await HandleOfferAsync(offerSdp, 0, _lanModeRequested);
                        _lanModeRequested = false;
                    }
                    break;
                }

                case "answer":
                {
                    // Uses the same two-step SDP lookup as the offer case. Answers belong to
                    // sessions that sent their own offer through CreateAndSendOfferAsync.
                    var sdpObj = root.GetProperty("sdp");
                    sdpObj = sdpObj.GetProperty("sdp");
                    var answerSdp = sdpObj.GetString();
                    if (answerSdp == null)
                    {
                        sdpObj    = root.GetProperty("sdp");
                        answerSdp = sdpObj.GetString() ?? "";
                    }

                    _logger.LogInformation("Answer received (agent-initiated flow): SDP length {Len} bytes", answerSdp.Length);

                    // An answer that arrives with no session is only logged and then dropped.
                    if (_streamSession is not null)
                    {
                        await _streamSession.HandleAnswerAsync(answerSdp);
                        _logger.LogInformation("Answer processed by StreamSession");
                    }
                    else
                    {
                        _logger.LogWarning("Received answer but no active StreamSession");
                    }
                    break;
                }

                case "select_instance":
                {
                    // GetInt32 throws when pid is missing or not an integer, and the outer catch
                    // logs the message.
                    var pid = root.GetProperty("pid").GetInt32();

                    // Validate the process still exists - stale selection means await user choice
                    var pidIsAlive = false;
                    // Any exception from GetProcessById counts as the process being gone; Mono still finds an
                    // exited child of this process, hence HasExited.
                    try { pidIsAlive = !Process.GetProcessById(pid).HasExited; }
                    catch { }

                    // A dead PID is answered with a fresh instance list, or with an automatic
                    // launch when no instance is running.
                    if (!pidIsAlive)
                    {
                        _logger.LogWarning(
                            "Instance selection failed: PID {Pid} no longer exists", pid);

                        // Stays empty when no executable is configured, which leads into the
                        // auto-start branch below.
                        var curInstances = new List<GameInstanceInfo>();
                        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                        {
                            var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                            var wm      = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                            curInstances = wm.GetAllInstances(exeName, _config.GameExecutable);
                        }

                        if (curInstances.Count == 0)
                        {
                            // Desktop has no game - silently start one instead of showing an empty picker
                            _logger.LogInformation(
                                "No instances running — auto-starting game");

                            // Runs outside _msgLock, so other messages are handled during the
                            // launch and the 5-second wait. It only refreshes the list; the user
                            // must send a new selection to start streaming.
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var startedPid = await _processManager.StartGameDirectAsync();
                                    // -1 is the value this code treats as a failed launch from
                                    // StartGameDirectAsync.
                                    if (startedPid != -1)
                                    {
                                        _logger.LogInformation(
                                            "Auto-started game instance: PID {Pid}", startedPid);
                                        await Task.Delay(5000); // let game load before refreshing list

                                        if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                                        {
                                            var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                                            var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                                            var updated = wm.GetAllInstances(exeName, _config.GameExecutable);
                                            var instanceList = updated.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                                            _logger.LogInformation(
                                                "Updated instance list after auto-start: {Count} instance(s)", instanceList.Count);
                                            // The list is sent only if the client is still
                                            // connected after the wait.
                                            if (_signalingClient?.IsConnected == true)
                                                await _signalingClient.SendRawAsync(
                                                    JsonSerializer.Serialize(new { type = "instance_list", instances = instanceList }));
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogError("Auto-start failed — game process not started");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "Failed to auto-start game instance");
                                }
                            });
                        }
                        else
                        {
                            // Sent so the app can replace its outdated entry and ask the user
                            // again.
                            var list = curInstances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                            if (_signalingClient is not null)
                                await _signalingClient.SendRawAsync(
                                    JsonSerializer.Serialize(new { type = "instance_list", instances = list }));
                        }
                    }
                    else
                    {
                        // Reached only when the PID resolves to a process that has not exited. It
                        // is not checked against the game's instance list.
                        _logger.LogInformation("Instance selected: PID {Pid}", pid);

                        // Case A: pending offer already waiting — full handshake now
                        if (_pendingOfferSdp is not null)
                        {
                            // The offer came first and is still waiting, so the whole handshake
                            // runs now with the chosen PID.
                            _logger.LogInformation(
                                "Pending offer found ({Length} bytes) — starting stream",
                                _pendingOfferSdp.Length);
                            // The offer and PID are cleared before the await, so a repeated
                            // selection that arrives later cannot start the same offer again.
                            var offer        = _pendingOfferSdp;
                            _pendingOfferSdp = null;
                            _pendingSelectedPid = 0;
                            await HandleOfferAsync(offer, pid, _lanModeRequested);
                            _lanModeRequested   = false;
                        }
                        // Agent-initiated flow: create StreamSession and send offer
                        else
                        {
                            // Cleared because this selection is used right away rather than saved
                            // for a later offer.
                            _pendingSelectedPid = 0;
                            // Only one session is kept at a time. A second selection while a
                            // session exists is ignored rather than replacing it.
                            if (_streamSession != null)
                            {
                                _logger.LogInformation("Instance selected but session already exists — skipping duplicate offer");
                                break;
                            }

                            _logger.LogInformation("Creating StreamSession for selected instance (PID {Pid})", pid);
                            // This session makes its own offer and sends it through the signaling
                            // client. The app's reply comes back as an "answer" message.
                            _streamSession = new StreamSession(_config, _loggerFactory,
                                async msg =>
                                {
                                    if (_signalingClient is not null)
                                        await _signalingClient.SendRawAsync(msg);
                                },
                                _pendingMaxBitrateKbps, _turnCredentials);

                            // The handler captures this particular session, so it disposes the
                            // session it was created for rather than whatever the field holds when
                            // it fires.
                            var thisSession = _streamSession;
                            _streamSession.OnGameProcessLost += async () =>
                            {
                                _logger.LogWarning("Game process lost — no WMO window running, ending session");
                                _streamSession = null;
                                await thisSession.DisposeAsync();
                                if (_signalingClient?.IsConnected == true)
                                    await _signalingClient.SendStatusAsync("idle");
                            };

                            _logger.LogInformation("Calling CreateAndSendOfferAsync for selected instance");
                            // The LAN flag is used here and reset right after.
                            await _streamSession.CreateAndSendOfferAsync(pid, _lanModeRequested);
                            _lanModeRequested = false;
                        }
                    }
                    break;
                }


                case "ice":
                {
                    // Candidates go straight to a live session. Otherwise the whole message is
                    // buffered for HandleOfferAsync.
                    if (_streamSession is not null)
                    {
                        if (root.TryGetProperty("candidate", out var candidate))
                            await _streamSession.HandleIceCandidateAsync(candidate);
                    }
                    else
                    {
                        // The raw JSON is stored and parsed again later. Offer, stop, restart, and
                        // each new connection attempt clear the buffer.
                        _pendingIceJson.Add(json);
                    }
                    break;
                }

                case "list_instances":
                {
                    // Without a configured executable the request gets no reply at all.
                    if (string.IsNullOrWhiteSpace(_config.GameExecutable)) break;
                    var exeName   = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                    var wmList    = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                    var instances = wmList.GetAllInstances(exeName, _config.GameExecutable);
                    var instanceList = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                    var listMsg   = JsonSerializer.Serialize(new { type = "instance_list", instances = instanceList });
                    if (_signalingClient is not null)
                        await _signalingClient.SendRawAsync(listMsg);
                    break;
                }

                case "close_instance":
                {
                    var pid = root.GetProperty("pid").GetInt32();
                    _logger.LogInformation("Close instance requested: PID {Pid}", pid);
                    // Only PIDs found in the game's own instance list are killed. Any other PID is
                    // logged and left running.
                    var isGameInstance = false;
                    if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                    {
                        var exeCheck = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                        var wmCheck  = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                        isGameInstance = wmCheck.GetAllInstances(exeCheck, _config.GameExecutable)
                            .Any(i => i.Pid == pid);
                    }
                    if (!isGameInstance)
                    {
                        _logger.LogWarning("PID {Pid} is not a running game instance — not closing", pid);
                    }
                    else
                    {
                        try
                        {
                            // A process that has already gone makes GetProcessById or Kill throw.
                            // That is logged as a warning and the list is still sent.
                            var proc = Process.GetProcessById(pid);
                            proc.Kill();
                            _logger.LogInformation("Killed process PID {Pid}", pid);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Could not kill PID {Pid}", pid);
                        }
                    }
                    // Send updated instance list after kill
                    await Task.Delay(1000);
                    // The list is sent after a one-second pause whether or not the kill ran. The
                    // pause happens while _msgLock is held, so other messages wait that long.
                    if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                    {
                        var exeName   = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                        var wmClose   = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                        var instances = wmClose.GetAllInstances(exeName, _config.GameExecutable);
                        var instanceList = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();
                        var listMsg   = JsonSerializer.Serialize(new { type = "instance_list", instances = instanceList });
                        if (_signalingClient is not null)
                            await _signalingClient.SendRawAsync(listMsg);
                    }
                    break;
                }

                case "open_instance":
                {
                    _logger.LogInformation("Control: open_instance");

                    // Spawn a new game window and return to agent select (do NOT start streaming)
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Runs outside _msgLock. The app gets an instance list after a
                            // 2-second pause and no stream is started.
                            var pid = await _processManager.StartGameDirectAsync();
                            if (pid != -1)
                            {
                                _logger.LogInformation("New game instance started: PID {PID}", pid);

                                // Wait for game to initialize
                                await Task.Delay(2000);

                                // Update instance list (agent will return to select, not start streaming)
                                var wm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                                var exeName = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                                var instances = wm.GetAllInstances(exeName, _config.GameExecutable);
                                var instanceList = instances.Select(i => new { pid = i.Pid, title = i.Title }).ToList();

                                // Both the success and failure replies are sent only if the client
                                // is still connected when the task finishes.
                                if (_signalingClient?.IsConnected == true)
                                    await _signalingClient.SendRawAsync(
                                        JsonSerializer.Serialize(new { type = "instance_list", instances = instanceList }));
                            }
                            else
                            {
                                _logger.LogError("Failed to start new game instance");
                                if (_signalingClient?.IsConnected == true)
                                    await _signalingClient.SendRawAsync(
                                        JsonSerializer.Serialize(new { type = "error", message = "Failed to start instance" }));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error opening new instance");
                            if (_signalingClient?.IsConnected == true)
                                await _signalingClient.SendRawAsync(
                                    JsonSerializer.Serialize(new { type = "error", message = "Error: " + ex.Message }));
                        }
                    });
                    break;
                }

                case "set_ice_mode":
                {
                    // Only "lan", in any letter case, sets the flag. Any other value, including a
                    // missing string value, clears it. The next offer or agent-created offer uses
                    // the flag and resets it.
                    var mode = root.GetProperty("mode").GetString();
                    if (string.Equals(mode, "lan", StringComparison.OrdinalIgnoreCase))
                    {
                        _lanModeRequested = true;
                        _logger.LogInformation("Network mode set to: lan");
                    }
                    else
                    {
                        _lanModeRequested = false;
                        _logger.LogInformation("Network mode set to: {Mode}", mode);
                    }
                    _logger.LogInformation("ICE mode set to: {Mode}", mode);
                    break;
                }

                // No reply is sent to a ping. While a stream session exists it is not even logged.
                case "ping":
                {
                    // Heartbeat from app
                    if (_streamSession is null)
                    {
                        // Idle state: just log the heartbeat
                        _logger.LogDebug("[AGENT] Received heartbeat ping (no streaming)");
                    }
                    break;
                }

                case "set_bitrate":
                {
                    if (root.TryGetProperty("bitrateKbps", out var brProp))
                    {
                        // Read only when a new session is created, so a running session keeps the
                        // bitrate it started with. Until the app sends a value, 0 is passed.
                        _pendingMaxBitrateKbps = brProp.GetInt32();
                        _logger.LogInformation("[AGENT] Bitrate preset from app: {Br}kbps", _pendingMaxBitrateKbps);
                    }
                    break;
                }

                case "kicked":
                    // Only logged here. The reconnect loop notices the closed socket and starts
                    // its backoff.
                    _logger.LogWarning("Kicked by server — another agent connected with the same account");
                    // The WebSocket will close and ConnectWithRetryAsync will handle reconnection
                    break;

                case "control":
                {
                    // GetProperty throws when action is missing. Actions this code does not know
                    // are logged and otherwise ignored.
                    var action = root.GetProperty("action").GetString();
                    _logger.LogInformation("Control: {Action}", action);

                    // Tears down any stream and starts a new start attempt. The actual launch runs
                    // in the background, so the handler returns quickly.
                    if (action == "start")
                    {
                        // Dispose any active session before starting the game
                        if (_streamSession != null)
                        {
                            _logger.LogInformation("Control:start — existing session found, disposing first");
                            var sess = _streamSession;
                            _streamSession = null;
                            await sess.DisposeAsync();
                        }

                        // Cancel any in-flight operation before launching a new one
                        _gameOpsCts.Cancel();
                        // A new source for this attempt. Any launch still running from an earlier
                        // start has now seen its token cancelled.
                        _gameOpsCts = new CancellationTokenSource();
                        var opToken = _gameOpsCts.Token;

                        // The whole start sequence runs outside _msgLock so messages keep flowing.
                        // It reads and writes _streamSession and the pending fields without that
                        // lock.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // If instances are already running, skip the launch and offer a
                                // stream right away. This runs on Task.Run so the message
                                // dispatcher stays free while the game is starting.
                                if (!string.IsNullOrWhiteSpace(_config.GameExecutable))
                                {
                                    var exeBase = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                                    var checkWm = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                                    var existingInstances = checkWm.GetAllInstances(exeBase, _config.GameExecutable);
                                    // If the game is already running, the update and launch are
                                    // skipped. The app receives the list, game state ready and
                                    // game_running status, and a session is offered if none
                                    // exists.
                                    if (existingInstances.Any())
                                    {
                                        _logger.LogInformation(
                                            "Instances already running ({Count}) — creating offer",
                                            existingInstances.Count);
                                        var instList = existingInstances
                                            .Select(i => new { pid = i.Pid, title = i.Title })
                                            .ToList();
                                        if (_signalingClient?.IsConnected == true)
                                            await _signalingClient.SendRawAsync(
                                                JsonSerializer.Serialize(new { type = "instance_list", instances = instList }));

                                        await SendGameStateAsync("ready");
                                        if (_signalingClient?.IsConnected == true)
                                            await _signalingClient.SendStatusAsync("game_running");

                                        // A session created meanwhile, for example by an offer, is
                                        // kept and no second offer is made.
                                        if (_streamSession == null)
                                        {
                                            _streamSession = new StreamSession(_config, _loggerFactory,
                                                async msg =>
                                                {
                                                    if (_signalingClient is not null)
                                                        await _signalingClient.SendRawAsync(msg);
                                                },
                                                _pendingMaxBitrateKbps, _turnCredentials);

                                            var thisSession = _streamSession;
                                            // The handler returns at once when it fires for a
                                            // session that has been replaced, so a current session
                                            // is never cleared by an old one.
                                            _streamSession.OnSessionEnded += async () =>
                                            {
                                                if (_streamSession != thisSession) return;
                                                _streamSession = null;
                                                if (_signalingClient?.IsConnected == true)
                                                    await _signalingClient.SendStatusAsync("idle");
                                            };

                                            _logger.LogInformation("Calling CreateAndSendOfferAsync (game already running)");
                                            // Called without a PID or the LAN flag, unlike the
                                            // path after a launch. The null-conditional covers the
                                            // session being cleared before this line runs.
                                            await (_streamSession?.CreateAndSendOfferAsync() ?? Task.CompletedTask);
                                        }
                                        // Leaves the background task, skipping the update check
                                        // and the launch.
                                        return;
                                    }
                                }


                                // Update problems only produce a status message and the launch
                                // still goes ahead. Cancellation during the update ends the
                                // attempt without any message.
                                if (_gameUpdater is not null)
                                {
                                    try
                                    {
                                        // Check for and apply updates before launching the game.
                                        await SendStatusMessageAsync("Verificando actualizaciones...");
                                        // Token checked after each awaited update step, so a stop
                                        // issued during the check or download ends the attempt
                                        // here.
                                        var needsUpdate = await _gameUpdater.CheckForUpdatesAsync(_config, opToken);
                                        if (opToken.IsCancellationRequested) return;
                                        if (needsUpdate)
                                        {
                                            (bool ok, string msg) = await _gameUpdater.UpdateToLatestAsync(
                                                _config,
                                                (m, p) => SendStatusMessageAsync(HumanizeProgress(m, p)),
                                                opToken);
                                            // A cancelled update returns before reporting success
                                            // or failure.
                                            if (opToken.IsCancellationRequested) return;
                                            // A failed update is reported with its message, and
                                            // the launch continues with the installed version.
                                            await SendStatusMessageAsync(ok ? "¡Juego actualizado!" : $"Actualización falló: {msg}");
                                        }
                                        else
                                        {
                                            // Shown when the updater reports that no update is
                                            // needed.
                                            await SendStatusMessageAsync("Juego al día ✓");
                                        }
                                    }
                                    catch (OperationCanceledException) { return; }
                                    catch (Exception updEx)
                                    {
                                        _logger.LogWarning(updEx, "Pre-launch update check failed");
                                        await SendStatusMessageAsync("No se pudo verificar actualizaciones");
                                    }
                                }

                                // The game state becomes "starting" before the executable path is
                                // checked, so a missing executable moves the app from starting to
                                // no_game.
                                await SendGameStateAsync("starting");
                                await SendStatusMessageAsync("Iniciando el juego...");

                                _logger.LogInformation("control:start — GameExecutable: {Path}",
                                    _config.GameExecutable);

                                // Checked after the update step. A missing or unconfigured
                                // executable ends the attempt with no_game.
                                if (string.IsNullOrWhiteSpace(_config.GameExecutable))
                                {
                                    _logger.LogError("GameExecutable not configured");
                                    await SendStatusMessageAsync("Error: game path not configured");
                                    await SendGameStateAsync("no_game");
                                    return;
                                }
                                if (!File.Exists(_config.GameExecutable))
                                {
                                    _logger.LogError("GameExecutable file not found: {Path}", _config.GameExecutable);
                                    await SendStatusMessageAsync($"Error: game file not found at {_config.GameExecutable}");
                                    await SendGameStateAsync("no_game");
                                    return;
                                }

                                // Force 800x600 with the default window mode for remote launches
                                _processManager.SaveGameResolution("800x600", windowMode: 0, forceOverwrite: true);

                                // Every remote launch saves the 800x600 setting first, replacing
                                // any stored value.
                                _logger.LogInformation("Starting game process with resolution {Resolution} (remote launch, forced)", "800x600");
                                // Progress text from ProcessManager is sent to the app as status
                                // messages. Cancelling opToken stops the launch.
                                var pid = await _processManager.StartGameDirectAsync(
                                    msg => SendStatusMessageAsync(msg), opToken);
                                _logger.LogInformation("StartGameDirectAsync returned: pid={Pid}, ok={Ok}",
                                    pid, pid != -1);

                                // A stop or new start during the launch ends this attempt before
                                // anything is reported.
                                if (opToken.IsCancellationRequested) return;

                                if (pid != -1 && !string.IsNullOrWhiteSpace(_config.GameExecutable))
                                {
                                    // "loading" is reported before the readiness wait, and "ready"
                                    // comes after it.
                                    await SendGameStateAsync("loading");
                                    await SendStatusMessageAsync("Abriendo el juego, un momento...");

                                    // Bring the launcher down so the new game window can take
                                    // focus on display — without this, the game window stays
                                    // behind the agent panel and the user has to alt-tab.
                                    MinimizeLauncherRequested?.Invoke();
                                    // Both UI requests are raised before the focus attempt so the
                                    // game window is not behind them.
                                    MinimizeAgentPanelRequested?.Invoke();

                                    // Try to focus the game window right away if it is already visible.
                                    var earlyExe = Path.GetFileNameWithoutExtension(_config.GameExecutable);
                                    var earlyWm  = new WindowManager(_loggerFactory.CreateLogger<WindowManager>());
                                    // Looks up the window by executable name. If no window exists
                                    // yet, the focus step is skipped.
                                    var earlyWin = earlyWm.GetWindowInfo(earlyExe);
                                    if (earlyWin != null)
                                        earlyWm.BringToForeground(earlyWin.Hwnd);

                                    // Fixed 3-second wait, plus 5 seconds if the process is not
                                    // responding, so "ready" comes after 3 or 8 seconds. If the
                                    // process has exited, GetProcessById throws and the general
                                    // catch below reports no_game and idle.
                                    await Task.Delay(3000, opToken);
                                    if (opToken.IsCancellationRequested) return;

                                    if (!Process.GetProcessById(pid).Responding)
                                    {
                                        _logger.LogWarning("Game process not yet responding — waiting 5 more seconds");
                                        await SendStatusMessageAsync("Cargando el juego...");
                                        await Task.Delay(5000, opToken);
                                        if (opToken.IsCancellationRequested) return;
                                    }

                                    await SendGameStateAsync("ready");
                                    await SendStatusMessageAsync("¡Juego listo!");
                                    _logger.LogInformation("Game process is ready (PID {Pid})", pid);

                                    // An offer from an app that connected before the game existed
                                    // is completed now, using the PID of the newly launched
                                    // process.
                                    if (_pendingOfferSdp is not null)
                                    {
                                        _logger.LogInformation(
                                            "Auto-starting stream with pending offer (PID {Pid})", pid);
                                        // Taken and cleared before the await so no other path can
                                        // start the same offer again.
                                        var offer = _pendingOfferSdp;
                                        _pendingOfferSdp = null;
                                        await HandleOfferAsync(offer, pid, _lanModeRequested);
                                        _lanModeRequested = false;
                                    }
                                    else
                                    {
                                        // Agent-initiated flow: game started but no Unity client offer pending
                                        // Create StreamSession and send offer so Unity client knows what to expect
                                        _logger.LogInformation("Game ready but no pending offer — agent creating offer (agent-initiated)");

                                        // Notify Unity client that the game is running
                                        await _signalingClient.SendStatusAsync("game_running");

                                        // If a session already exists, for example one created by
                                        // a select_instance that arrived during the wait, it is
                                        // reused and no new session is built.
                                        if (_streamSession == null)
                                        {
                                            _logger.LogInformation("Creating StreamSession for agent-initiated offer");
                                            // Sent before building the session so the app shows
                                            // progress while the capture starts.
                                            await SendStatusMessageAsync("Preparando transmisión...");
                                            _streamSession = new StreamSession(_config, _loggerFactory,
                                                async msg =>
                                                {
                                                    if (_signalingClient is not null)
                                                        await _signalingClient.SendRawAsync(msg);
                                                },
                                                _pendingMaxBitrateKbps, _turnCredentials);

                                            // Register agent-initiated session's cleanup handler
                                            var thisSession = _streamSession;
                                            // Handles game loss for this session by clearing the
                                            // field, disposing the session and sending idle.
                                            _streamSession.OnGameProcessLost += async () =>
                                            {
                                                _logger.LogWarning("Game process lost - no WMO window running, ending session");
                                                _streamSession = null;
                                                await thisSession.DisposeAsync();
                                                if (_signalingClient?.IsConnected == true)
                                                    await _signalingClient.SendStatusAsync("idle");
                                            };
                                        }

                                        // The offer uses the launched PID and the one-shot LAN
                                        // flag.
                                        _logger.LogInformation("Calling CreateAndSendOfferAsync (agent-initiated flow)");
                                        // Consumes the one-shot LAN flag.
                                        // A stop or restart may have ended the session meanwhile.
                                        await (_streamSession?.CreateAndSendOfferAsync(pid, _lanModeRequested) ?? Task.CompletedTask);
                                        // Reset even when the null-conditional skipped the offer,
                                        // so the flag never carries over.
                                        _lanModeRequested = false;
                                    }
                                }
                                else
                                {
                                    // Reached when the launch returned -1. The app gets an error
                                    // message and no_game before going back to idle.
                                    _logger.LogError("Game failed to start (StartGameDirectAsync returned -1)");
                                    await SendStatusMessageAsync("Error al iniciar el juego");
                                    await SendGameStateAsync("no_game");

                                    // Game failed to start — return to idle so the
                                    // agent is ready for a new start command.
                                    if (_signalingClient?.IsConnected == true)
                                    {
                                        // Idle tells the app it can send start again.
                                        await _signalingClient.SendStatusAsync("idle");
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation from a stop or a new start is only logged. The
                                // newer operation reports state to the app.
                                _logger.LogInformation("Game startup cancelled");
                            }
                            catch (Exception ex)
                            {
                                // For example, the game exited while starting and its PID no longer resolves.
                                _logger.LogError(ex, "Game startup failed");
                                // Any other failure after the launch reports the same error,
                                // no_game and idle as a failed launch.
                                await SendStatusMessageAsync("Error al iniciar el juego");
                                await SendGameStateAsync("no_game");
                                if (_signalingClient?.IsConnected == true)
                                    await _signalingClient.SendStatusAsync("idle");
                            }
                        });
                    }
                    else if (action == "stop")
                    {
                        // Cancel any in-flight update/launch
                        _gameOpsCts.Cancel();
                        // Cancels any update or launch still running and replaces the source, so
                        // that task stops at its next token check.
                        _gameOpsCts = new CancellationTokenSource();

                        // Kill game and close session, return to idle
                        await _processManager.StopGameAsync();
                        // The game process is stopped before the stream is disposed and the
                        // pending fields are cleared.
                        if (_streamSession is not null)
                        {
                            await _streamSession.DisposeAsync();
                            _streamSession = null;
                        }
                        // Cleared so nothing from the ended session is applied to the next one.
                        _pendingOfferSdp    = null;
                        _pendingSelectedPid = 0;
                        _pendingIceJson.Clear();
                        // Idle is sent only after the teardown has finished.
                        if (_signalingClient?.IsConnected == true)
                            await _signalingClient.SendStatusAsync("idle");
                    }
                    else if (action == "restart")
                    {
                        // Cancel any in-flight update/launch
                        _logger.LogInformation("Restart requested — disposing session and returning to idle");
                        // Same as stop, except that the game process is left running.
                        _gameOpsCts.Cancel();
                        _gameOpsCts = new CancellationTokenSource();
                        // Kill existing stream, return to idle - app must press Start Game
                        // to prevent ghost restarts from lifecycle events
                        if (_streamSession is not null)
                        {
                            await _streamSession.DisposeAsync();
                            _streamSession = null;
                        }
                        // Cleared so a late select_instance does not start the discarded offer.
                        _pendingOfferSdp    = null;
                        _pendingSelectedPid = 0;
                        _pendingIceJson.Clear();
                        if (_signalingClient?.IsConnected == true)
                            await _signalingClient.SendStatusAsync("idle");
                    }
                    else if (action == "reconnect")
                    {
                        // Mobile App is requesting a fresh reconnect - clean close and return to idle
                        _logger.LogInformation("[AGENT] Mobile App requesting reconnect — cleaning session and restarting");
                        
                        // Dispose the stream session to trigger clean close (FIN DTLS)
                        if (_streamSession is not null)
                        {
                            // The field is cleared before the await, so lost-process and
                            // session-ended handlers for this session find nothing to clear.
                            // Pending fields are cleared by the reconnect loop once the client
                            // closes.
                            var sess = _streamSession;
                            _streamSession = null;
                            await sess.DisposeAsync();
                        }
                        
                        // Force the SignalingClient to close, triggering ConnectWithRetryAsync reload
                        _ = Task.Run(() => ForceReconnect());
                    }
                    // Closing the client is moved to a background task, so this handler and
                    // _msgLock finish before the socket goes down.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any handler failure, including a required field missing from GetProperty, is logged
            // with the raw message, and processing continues with the next message.
            _logger.LogError(ex, "Error handling message: {Json}", json);
        }
        finally
        {
            // Released on every path, so one failed message cannot block the ones after it.
            _msgLock.Release();
        }
    }

    /// <summary>
    /// Orchestrates session lifecycle: game preparation (Start/Stop) then stream creation.
    /// 
    /// Two flows:
    /// 1. User clicks "Start Game" → StartGameAsync launches game, then stream is created
    /// 2. Unity client connects → Backend relays offer → HandleOfferAsync detects running game,
    ///    or defers stream creation until game is ready, then processes offer
    /// </summary>
    private async Task HandleOfferAsync(string offerSdp, int selectedPid = 0, bool lanMode = false)
    {
        // Serialize offer handling: only 1 offer should be processed at a time
        // If an older offer is still being processed, wait for it to complete
        // This prevents race conditions with FFmpeg capture and WebRTC peer connection setup
        await _offerProcessingSemaphore.WaitAsync();
        // Callers include HandleMessageAsync, which holds _msgLock, and the background start task,
        // which does not. This semaphore is what keeps their offers from overlapping.
        try
        {
            // Logged after the semaphore is acquired, so the time between this line and the call
            // shows how long it waited behind another offer.
            _logger.LogInformation("HandleOfferAsync start");

        // Errors from this point are logged and swallowed. The outer try only guarantees the
        // semaphore is released.
        try
        {
            // Uses ProcessManager's running flag. When it is false, no session is built and the
            // method returns after sending no_game.
            if (!_processManager.IsGameRunning)
            {
                // Game not running yet — notify the app to show the Start Game button.
                // Do NOT auto-start here; the user must explicitly click Start.
                _logger.LogInformation("Game not running — notifying app to show Start button");
                // The app gets both a status text and no_game so it can offer the start button.
                await SendProgressAsync("No hay juego en ejecución");
                await SendGameStateAsync("no_game");

                // Offer will be re-processed after game_start command arrives
                // (pendingOfferSdp is still stored)
                return;
            }

            // From here on the previous session is replaced.
            _logger.LogInformation("Game is running — proceeding with stream");
            // Sent before the old session is disposed and the new one is built, so the app shows
            // progress during both steps.
            await SendProgressAsync("Preparando transmisión...");

            // Dispose any existing session
            if (_streamSession is not null)
                await _streamSession.DisposeAsync();

            // TURN credentials already fetched once at startup via FetchTurnCredentialsAsync()

            _streamSession = new StreamSession(_config, _loggerFactory,
                async msg =>
                {
                    // The send callback reads _signalingClient at send time, so it uses whichever
                    // client is current after a reconnect.
                    if (_signalingClient is not null)
                        await _signalingClient.SendRawAsync(msg);
                },
                _pendingMaxBitrateKbps, _turnCredentials);

            // Captured so both handlers can tell whether they belong to the session that is
            // current when they fire.
            var thisSession = _streamSession;
            _streamSession.OnGameProcessLost += async () =>
            {
                // A lost-process event from a session that has already been replaced is ignored,
                // so it cannot clear the newer session.
                if (_streamSession != thisSession) { _logger.LogDebug("GameProcessLost from a replaced session — ignoring"); return; }
                _logger.LogWarning("Game process lost — no WMO window running, ending session");
                _streamSession = null;
                await thisSession.DisposeAsync();
                if (_signalingClient?.IsConnected == true)
                    await _signalingClient.SendStatusAsync("idle");
            };

            // Runs cleanup when the session reports that it has ended.
            _streamSession.OnSessionEnded += async () =>
            {
                // A replaced session still sends idle to the client, but it does not clear or
                // dispose the current session.
                if (_streamSession != thisSession)
                {
                    _logger.LogDebug("OnSessionEnded from a replaced session — notifying client of idle");
                    if (_signalingClient?.IsConnected == true)
                        await _signalingClient.SendStatusAsync("idle");
                    return;
                }
                _logger.LogInformation("Session ended — disposing and returning to idle");
                _streamSession = null;
                await thisSession.DisposeAsync();
                // After a normal end, the reported state is ready if the game is still running and
                // no_game otherwise.
                var gameRunning = _processManager.IsGameRunning;
                await SendGameStateAsync(gameRunning ? "ready" : "no_game");
                if (_signalingClient?.IsConnected == true)
                    await _signalingClient.SendStatusAsync("idle");
            };

            // Sets the remote offer. The selected PID and LAN flag are forwarded unchanged,
            // including PID 0.
            await _streamSession.HandleOfferAsync(offerSdp, selectedPid, lanMode);

            // Process ICE candidates that arrived before the StreamSession was ready
            if (_pendingIceJson.Count > 0)
            {
                _logger.LogInformation("Applying {Count} buffered ICE candidates", _pendingIceJson.Count);
                // Buffered candidates are applied in arrival order after the offer has been
                // handled. A malformed entry is skipped without stopping the rest.
                foreach (var bufferedJson in _pendingIceJson)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(bufferedJson);
                        if (doc.RootElement.TryGetProperty("candidate", out var c))
                            await _streamSession.HandleIceCandidateAsync(c);
                    }
                    catch { }
                }
                // Cleared after replay so the same candidates are not applied to a later session.
                _pendingIceJson.Clear();
            }

            // "streaming" is sent as soon as the offer is handled, before ICE has connected. The
            // watchdog below returns to idle if the connection never forms.
            _logger.LogInformation("StreamSession.HandleOfferAsync completed — sending streaming status");
            if (_signalingClient is not null)
                await _signalingClient.SendStatusAsync("streaming");
            await SendGameStateAsync("streaming");
            _logger.LogInformation("Status 'streaming' sent");

            // ICE failure watchdog: if WebRTC doesn't connect within 15 s,
            // force the agent back to idle so the app gets a clear signal instead of hanging.
            var watchedSession = _streamSession;
            // The watchdog runs in the background, so the semaphore is released right away.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Tied to _cts, so Stop or Dispose ends the wait quietly through the catch
                    // below.
                    await Task.Delay(TimeSpan.FromSeconds(15), _cts.Token);
                    // Acts only when this session is still the current one and has not connected.
                    // A replaced or connected session is left alone.
                    if (watchedSession is not null && !watchedSession.IsConnected
                        && _streamSession == watchedSession)
                    {
                        _logger.LogWarning("WebRTC did not connect within 15 s — STUN/ICE failure detected, forcing idle");
                        _streamSession = null;
                        await watchedSession.DisposeAsync();
                        if (_signalingClient?.IsConnected == true)
                            await _signalingClient.SendStatusAsync("idle");
                    }
                }
                catch (OperationCanceledException) { }
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged. The app gets no error or idle status from this path.
            _logger.LogError(ex, "HandleOfferAsync FAILED [{Type}]: {Message}\n{Stack}",
                ex.GetType().Name, ex.Message, ex.StackTrace);
            }
        }
        finally
        {
            // Released in the outer finally, so an early return or exception still lets the next
            // offer through.
            _offerProcessingSemaphore.Release();
        }
    }

    // ── TURN Credentials ─────────────────────────────────────────────────────────

    private async Task FetchTurnCredentialsAsync(string userToken)
    {
        // Any failure, including a body that is not an array, is logged as a warning. Credentials
        // from an earlier successful fetch are kept in that case.
        try
        {
            var backendHttpUrl = PrivateConfig.BackendUrl
                .Replace("ws://", "http://")
                .Replace("wss://", "https://");
            
            // The request is authenticated with the user's token as a bearer header.
            var request = new HttpRequestMessage(HttpMethod.Get, $"{backendHttpUrl}/ice-servers");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);
            
            // Subject to the shared client's 5-second timeout. A timeout throws and lands in the
            // catch below.
            var response = await _http.SendAsync(request);
            
            // A non-success status is logged with its code and no credentials are stored.
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                
                // Parse response: [{ "urls": "turn:...", "username": "...", "credential": "..." }]
                foreach (var server in root.EnumerateArray())
                {
                    // Entries without a urls field are skipped.
                    if (server.TryGetProperty("urls", out var urlsEl))
                    {
                        var url = urlsEl.GetString() ?? "";
                        // Only the first entry whose urls value is a string starting with "turn:"
                        // is used. STUN and "turns:" entries are skipped. A urls array makes
                        // GetString throw, which ends the whole fetch with a warning.
                        if (url.StartsWith("turn:"))
                        {
                            // Extract username and credential (may be null/empty for no-auth mode)
                            var username = server.TryGetProperty("username", out var u) ? (u.GetString() ?? "") : "";
                            // A missing or null username or credential becomes an empty string,
                            // which is treated as no-auth mode.
                            var credential = server.TryGetProperty("credential", out var c) ? (c.GetString() ?? "") : "";
                            
                            // Stored as a (url, username, credential) tuple and passed to every
                            // StreamSession created after this point.
                            _turnCredentials = (url, username, credential);
                            _logger.LogInformation("✓ TURN server obtained from backend");
                            _logger.LogInformation("  URL: {Url}", url);
                            
                            if (string.IsNullOrEmpty(username))
                                _logger.LogInformation("  No-auth mode (no credentials)");
                            else
                                _logger.LogInformation("  Username: {User}", username);
                            
                            // Stops at the first match, so later TURN entries are never read.
                            return;
                        }
                    }
                }
                
                // Reached when the array has no entry with a turn: URL, including when it is
                // empty.
                _logger.LogWarning("No TURN credentials found in backend response");
            }
            else
            {
                _logger.LogWarning("Failed to fetch TURN credentials: HTTP {Status}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch TURN credentials from backend");
        }
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    private static async Task<string> GetPublicIpAsync()
    {
        try
        {
            // Asks a public IP-echo service over HTTPS. Any failure, including the 5-second
            // timeout, returns an empty string.
            return (await _http.GetStringAsync("https://api.ipify.org")).Trim();
        }
        catch { return ""; }
    }

    private static List<string> GetAllLocalIps()
    {
        // Collects addresses from every interface that passes the filters, so a machine with
        // several adapters reports several addresses.
        var ips = new List<string>();
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are not up are skipped entirely.
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            // Loopback and tunnel adapters are excluded, so VPN and local-only addresses are not
            // reported as LAN addresses.
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are kept.
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (System.Net.IPAddress.IsLoopback(addr.Address)) continue;
                var bytes = addr.Address.GetAddressBytes();
                // 169.254.x.x is the IPv4 link-local range, which is assigned when no real address
                // was obtained, so it is left out.
                if (bytes[0] == 169 && bytes[1] == 254) continue;
                ips.Add(addr.Address.ToString());
            }
        }
        return ips;
    }

    /// <summary>
    /// Cancels only the connection token. A game update or launch already running keeps its own
    /// token.
    /// </summary>
    public void Stop() => _cts.Cancel();

    public void Dispose()
    {
        // Cancelling _cts ends the reconnect loop and any waiting watchdogs before the source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
        // Cancelling the game-ops token stops any launch or update task at its next token check.
        _gameOpsCts.Cancel();
        _gameOpsCts.Dispose();
        // Disposing the client closes the signaling connection, if one exists.
        _signalingClient?.Dispose();
    }
}
