using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Agent.Models;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// One WebSocket connection to the signaling broker: authenticates on connect, then raises
/// MessageReceived for each text message. AgentService makes a new client for every attempt and
/// reconnects when IsConnected turns false.
/// </summary>
public sealed class SignalingClient : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    // A WebSocket allows one send at a time; messages come from the handlers and background tasks.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly string _backendUrl;
    private readonly AuthMessage _auth;
    private readonly ILogger<SignalingClient> _logger;
    private volatile bool _receiving;

    public event Action<string>? MessageReceived;

    public bool IsConnected => _receiving && _ws.State == WebSocketState.Open;

    public SignalingClient(string backendUrl, string userToken, string agentSecret, string agentId,
        string agentName, ILogger<SignalingClient> logger)
    {
        _backendUrl = backendUrl;
        _auth = new AuthMessage { Token = userToken, AgentSecret = agentSecret, AgentId = agentId, AgentName = agentName };
        _logger = logger;
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        // A ClientWebSocket can connect only once, so a later attempt needs a new SignalingClient.
        await _ws.ConnectAsync(new Uri(_backendUrl), ct);
        _logger.LogInformation("Connected to signaling server {Url}", _backendUrl);
        // Auth is the first message sent. IsConnected stays false until it has gone out and the
        // receive loop starts.
        await SendAsync(JsonSerializer.Serialize(_auth), ct);
        _receiving = true;
        // Not awaited. The loop handles its own exceptions and ends by clearing _receiving.
        _ = ReceiveLoopAsync();
    }

    public Task SendRawAsync(string json) => SendAsync(json, CancellationToken.None);

    public Task SendStatusAsync(string state, CancellationToken ct = default) =>
        SendAsync(JsonSerializer.Serialize(new AgentStatusMessage { State = state }), ct);

    private async Task SendAsync(string json, CancellationToken ct)
    {
        // When ct cancels the wait, this throws before the lock is taken, so nothing is released.
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // Frames are read in 16 KiB pieces. Longer messages build up in the stream until
        // EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _logger.LogWarning("Signaling server closed the connection: {Status} {Reason}",
                        result.CloseStatus, result.CloseStatusDescription);
                    break;
                }
                // A message may arrive in several frames; it is raised once it is complete.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    MessageReceived?.Invoke(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception ex)
        {
            // Cancellation comes from Dispose, so a loss caused that way is not logged.
            if (!_cts.IsCancellationRequested)
                _logger.LogWarning("Signaling connection lost: {Message}", ex.Message);
        }
        finally
        {
            // AgentService reconnects once IsConnected reads false.
            _receiving = false;
        }
    }

    public void Dispose()
    {
        // Cleared first, so IsConnected is false at once, before the receive loop ends.
        _receiving = false;
        _cts.Cancel();
        _ws.Dispose();
    }
}
