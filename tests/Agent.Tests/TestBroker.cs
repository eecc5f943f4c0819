using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Agent.Tests;

/// <summary>
/// The broker's end at PrivateConfig.BackendUrl (Mono's HttpListener cannot accept WebSockets):
/// upgrades are queued, other requests (/ice-servers) get 404. Text frames up to 64 KiB, as SDP needs.
/// </summary>
internal sealed class Broker : IDisposable
{
    /// <summary>
    /// Listens on loopback at the port of BackendUrl, so the agent reaches it with its usual
    /// settings.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, new Uri(PrivateConfig.BackendUrl).Port);
    private readonly BlockingCollection<Socket> _sockets = new();

    public Broker()
    {
        _listener.Start();
        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var tcp = _listener.AcceptTcpClient();
                    tcp.ReceiveTimeout = 40000;  // the agent waits 15 s for a game window before answering
                    var stream = tcp.GetStream();
                    var head = new StringBuilder();
                    // Reads byte by byte up to the blank line ending the HTTP head, so no frame
                    // bytes after it are consumed. End of stream also stops the loop.
                    for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;) head.Append((char)b);
                    var key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
                    // The accept value is the base64 SHA-1 of the client's key plus the
                    // handshake's fixed GUID. The client refuses the upgrade if it does not match.
                    var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    var reply = Encoding.ASCII.GetBytes(key.Success
                        ? $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"
                        : "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(reply, 0, reply.Length);
                    // Non-upgrade connections are closed after the 404, so the queue holds only
                    // WebSocket connections.
                    if (key.Success) _sockets.Add(new Socket(stream)); else tcp.Close();
                }
            }
            catch (Exception) { } // the listener was stopped
        });
    }

    public Socket Next() => _sockets.TryTake(out var s, 20000) ? s : throw new TimeoutException("the agent did not connect");

    public void Dispose() => _listener.Stop();

    public sealed class Socket(NetworkStream stream) : IDisposable
    {
        public void Send(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // Server frames go unmasked with FIN and the text opcode (0x81). Under 126 bytes the
            // length fits the second byte. Longer texts take 126 and a 16-bit big-endian length,
            // e.g. 300 → 126, 0x01, 0x2C, so texts must stay under 64 KiB.
            var head = data.Length < 126 ? new byte[] { 0x81, (byte)data.Length } : new byte[] { 0x81, 126, (byte)(data.Length >> 8), (byte)data.Length };
            stream.Write(head.Concat(data).ToArray(), 0, head.Length + data.Length);
        }

        /// <summary>The next text message; client frames are always masked, pings are skipped.</summary>
        public string Receive()
        {
            var head = Read(2);
            var length = head[1] & 0x7F;
            // Only the 16-bit extended length (126) is read. The 64-bit form (127) is not handled,
            // so messages must stay below 64 KiB.
            if (length == 126) { var ext = Read(2); length = ext[0] << 8 | ext[1]; }
            var mask = Read(4);
            var data = Read(length);
            for (var i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
            // Opcode 1 is text. Any other frame, such as ping, pong or close, is dropped and the
            // next frame read.
            return (head[0] & 0x0F) == 1 ? Encoding.UTF8.GetString(data) : Receive();
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int n = 0, r; n < count; n += r)
                if ((r = stream.Read(buffer, n, count - n)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>Drops the connection, as the broker going away does.</summary>
        public void Dispose() => stream.Dispose();
    }
}

/// <summary>Each log line the agent writes, as "Level: message".</summary>
internal sealed class LogLines : ILoggerProvider, ILogger
{
    public readonly ConcurrentQueue<string> Lines = new();
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter) => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose() { }
}
