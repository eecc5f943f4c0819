using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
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
}
