using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

public class ProcessManagerTests
{
    // Starts the game stand-in (main.exe, copied beside the tests) from game/, as the agent does.
    [Fact]
    public async Task StartsFindsAndStopsTheGame_AndKeepsAStoredResolution()
    {
        // settings.ini lives beside the game executable, so the game/ folder is made first and a
        // fresh copy of main.exe is put there on every run.
        var config = new AgentConfiguration();
        var settings = Path.Combine(Path.GetDirectoryName(config.GameExecutable)!, "settings.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(config.GameExecutable)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "main.exe"), config.GameExecutable, true);
        // Deleted so the first save below finds no stored resolution.
        File.Delete(settings);
        var manager = new ProcessManager(config, NullLogger<ProcessManager>.Instance);

        // Without forceOverwrite the first stored resolution, 1024x768, survives the 640x480 save.
        // With forceOverwrite, 800x600 replaces it.
        manager.SaveGameResolution("1024x768", 1, forceOverwrite: false);
        manager.SaveGameResolution("640x480", 0, forceOverwrite: false);
        Assert.Equal(new[] { "Resolution=1024x768", "WindowMode=0" }, File.ReadAllLines(settings));
        manager.SaveGameResolution("800x600", 0, forceOverwrite: true);
        Assert.Equal(new[] { "Resolution=800x600", "WindowMode=0" }, File.ReadAllLines(settings));

        var steps = new List<string>();
        var pid = await manager.StartGameDirectAsync(s => { steps.Add(s); return Task.CompletedTask; });
        Assert.True(pid > 0);
        Assert.Contains($"Juego iniciado (PID {pid})", steps);
        // Another instance, as AgentService holds beside Program's, sees the same game.
        // Polled: the started child execs the runtime a moment after Process.Start returns.
        var other = new ProcessManager(config, NullLogger<ProcessManager>.Instance);
        for (var i = 0; i < 50 && !other.IsGameRunning; i++) await Task.Delay(100);
        Assert.True(other.IsGameRunning);

        await other.StopGameAsync();
        // Stopped through the other instance, yet the first one sees no game either, so
        // IsGameRunning is not tied to the instance that started the game.
        Assert.False(manager.IsGameRunning);

        File.Delete(config.GameExecutable);
        // With the executable gone, the start reports -1 instead of a PID.
        Assert.Equal(-1, await manager.StartGameDirectAsync());
    }

    [Fact]
    public void IsProcessConnectedToServer_SeesAnEstablishedConnectionOnly()
    {
        // 127.0.0.2, so connections other tests hold to 127.0.0.1 do not count.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        var accepted = listener.AcceptTcpClient();
        var pid = Process.GetCurrentProcess().Id;

        Assert.True(ProcessManager.IsProcessConnectedToServer(pid, "127.0.0.2"));
        client.Close();
        accepted.Close();
        listener.Stop();
        Assert.False(ProcessManager.IsProcessConnectedToServer(pid, "127.0.0.2"));
    }
}
