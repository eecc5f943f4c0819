using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Agent.Tests;

// The agent connects with the stored token, so these share the AppData collection and put it back.
[Collection("AppData")]
public class AgentServiceTests : IDisposable
{
    private readonly string? _savedToken = SecureStorage.LoadToken();
    private readonly LogLines _log = new();
    private readonly Broker _broker = new();
    private readonly AgentService _agent;

    public AgentServiceTests()
    {
        SecureStorage.SaveToken("tok-agent");
        _agent = new AgentService(new AgentConfiguration { AgentName = "Sala 1" },
            LoggerFactory.Create(b => b.AddProvider(_log).SetMinimumLevel(LogLevel.Trace)));
        // Off xunit's synchronization context, so the retry loop never waits on the blocked test thread.
        Task.Run(() => _agent.StartAsync());
    }

    /// <summary>
    /// PrivateConfig reads private-config.json beside the exe (here, beside this assembly) once, and
    /// other test classes read it too, so it is pointed at this test's broker before any test runs.
    /// A free port, as a portal stand-in may be running on the shipped one.
    /// </summary>
    [ModuleInitializer]
    internal static void PointTheAgentAtTheTestBroker()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "private-config.json"),
            JsonSerializer.Serialize(new { BackendUrl = $"ws://localhost:{port}" }));
    }

    public void Dispose()
    {
        _agent.Dispose();
        _broker.Dispose();
        if (_savedToken != null) SecureStorage.SaveToken(_savedToken); else SecureStorage.ClearToken();
    }

    [Fact]
    public void A4_AuthenticatesToTheBackend_ReportsIdle_AndReconnectsAfterTheBrokerDrops()
    {
        using (var first = _broker.Next())
        {
            var auth = JsonDocument.Parse(first.Receive()).RootElement;
            Assert.Equal("auth", auth.GetProperty("type").GetString());
            Assert.Equal("agent", auth.GetProperty("role").GetString());
            Assert.Equal("tok-agent", auth.GetProperty("token").GetString());
            Assert.Equal(AgentIdentity.GetOrCreate(), auth.GetProperty("agentId").GetString());
            Assert.Equal("Sala 1", auth.GetProperty("agentName").GetString());
            Assert.Equal("{\"type\":\"status\",\"state\":\"idle\"}", first.Receive());
        }

        using var second = _broker.Next();
        Assert.Equal("auth", JsonDocument.Parse(second.Receive()).RootElement.GetProperty("type").GetString());
    }

    [Fact]
    public void Messages_UnknownTypeIsIgnored_MissingTypeIsLogged_CloseOfANonInstancePidIsRefused()
    {
        using var broker = _broker.Next();
        var pid = Process.GetCurrentProcess().Id;
        broker.Send("{\"type\":\"no_such_type\"}");
        broker.Send("{\"pid\":1}");
        broker.Send($"{{\"type\":\"close_instance\",\"pid\":{pid}}}");

        // One instance_list follows the connection, the other the refused close; handlers run in order.
        for (var lists = 0; lists < 2;)
            if (broker.Receive().Contains("\"instance_list\"")) lists++;

        Assert.Contains(_log.Lines, l => l == "Debug: Processing no_such_type...");
        Assert.Equal("Error: Error handling message: {\"pid\":1}",
            Assert.Single(_log.Lines, l => l.StartsWith("Error: Error handling message")));
        Assert.Contains(_log.Lines, l => l == $"Warning: PID {pid} is not a running game instance — not closing");
    }

    private sealed class LogLines : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
        public void Dispose() { }
    }

    /// <summary>
    /// The broker's end at PrivateConfig.BackendUrl, written by hand because Mono's
    /// HttpListener has no AcceptWebSocketAsync: WebSocket upgrades are queued for the test, other
    /// requests (the agent's /ice-servers) get 404. Only short unfragmented text frames are needed.
    /// </summary>
    private sealed class Broker : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, new Uri(PrivateConfig.BackendUrl).Port);
        private readonly BlockingCollection<Connection> _upgrades = new();

        public Broker()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public Connection Next() =>
            _upgrades.TryTake(out var c, 20000) ? c : throw new TimeoutException("the agent did not connect");

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var tcp = _listener.AcceptTcpClient();
                    tcp.ReceiveTimeout = 20000;
                    var stream = tcp.GetStream();
                    string? line, key = null;
                    while ((line = ReadLine(stream)) != "")
                        if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                            key = line.Substring(18).Trim();
                    if (key == null)
                    {
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                        tcp.Close();
                        continue;
                    }
                    var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                        Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                        $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                    _upgrades.Add(new Connection(tcp));
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        private static string ReadLine(Stream s)
        {
            var line = new StringBuilder();
            for (int b; (b = s.ReadByte()) != '\n';)
                if (b < 0) throw new EndOfStreamException();
                else if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        private static void Write(Stream s, byte[] bytes) => s.Write(bytes, 0, bytes.Length);

        public void Dispose() => _listener.Stop();

        public sealed class Connection(TcpClient tcp) : IDisposable
        {

            public void Send(string text)
            {
                var data = Encoding.UTF8.GetBytes(text);
                Write(tcp.GetStream(), new byte[] { 0x81, (byte)data.Length }.Concat(data).ToArray());
            }

            /// <summary>Client frames are always masked; lengths over 65535 are not needed here.</summary>
            public string Receive()
            {
                var head = Read(2);
                var length = head[1] & 0x7F;
                if (length == 126) { var ext = Read(2); length = ext[0] << 8 | ext[1]; }
                var mask = Read(4);
                var data = Read(length);
                for (var i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                return Encoding.UTF8.GetString(data);
            }

            private byte[] Read(int count)
            {
                var buffer = new byte[count];
                for (int n = 0, r; n < count; n += r)
                    if ((r = tcp.GetStream().Read(buffer, n, count - n)) == 0) throw new EndOfStreamException();
                return buffer;
            }

            public void Dispose() => tcp.Close();
        }
    }
}
