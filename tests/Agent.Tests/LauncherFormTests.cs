using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

// ProcessManagerTests uses the same game/ folder beside the tests.
[Collection("game folder")]
public class LauncherFormTests
{
    // Version 1 of the game brings the game stand-in (main.exe, copied beside the tests) into game/.
    [Fact]
    public void PlayAppliesTheUpdate_ThenSetsTheResolutionAndLaunches()
    {
        var (config, messages) = Play(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "main.exe")), out var configPath);

        Assert.Equal("1", config.GameVersion);
        Assert.Contains("\"GameVersion\": \"1\"", File.ReadAllText(configPath));
        Assert.Equal("Resolution=1024x768", File.ReadLines(Path.Combine(AppContext.BaseDirectory, "game", "settings.ini")).First());
        var applied = messages.IndexOf("Version 1 applied");
        var launched = messages.FindIndex(m => m.StartsWith("Juego iniciado (PID"));
        Assert.InRange(applied, 0, launched - 1);
        new ProcessManager(config, NullLogger<ProcessManager>.Instance).StopGameAsync().Wait();
    }

    [Fact]
    public void FailedUpdateDoesNotLaunch()
    {
        var (config, messages) = Play(null, out _);

        Assert.Equal("0", config.GameVersion);
        Assert.Equal("Error al actualizar el juego: Download failed for version 1", messages.Last());
    }

    private static (AgentConfiguration, List<string>) Play(byte[]? mainExe, out string configPath)
    {
        var game = Path.Combine(AppContext.BaseDirectory, "game");
        if (Directory.Exists(game)) Directory.Delete(game, true);
        using var server = Serve(mainExe, out var url);
        var config = new AgentConfiguration { GameResolution = "1024x768" };
        configPath = Path.GetTempFileName();
        using var form = new LauncherForm(new ProcessManager(config, NullLogger<ProcessManager>.Instance),
            new GameUpdater(game, url, NullLogger<GameUpdater>.Instance), config, configPath, NullLogger<LauncherForm>.Instance, "2.1");
        var messages = new List<string>();
        form.OnUpdateProgressChanged += messages.Add;
        form.Show();

        // Mono's WindowsFormsSynchronizationContext posts to the first thread that used it, another
        // test's when they run in parallel; without a context Play resumes on the pool and its
        // progress reaches the form through BeginInvoke, pumped here.
        SynchronizationContext.SetSynchronizationContext(null);
        var play = form.PlayAsync();
        while (!play.IsCompleted) Application.DoEvents();
        return (config, messages);
    }

    // The update server: version.txt says 1, and updates/1.zip holds main.exe (404 without one).
    private static HttpListener Serve(byte[]? mainExe, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        byte[]? zip = null;
        if (mainExe != null)
        {
            var ms = new MemoryStream();
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("main.exe").Open())
                entry.Write(mainExe, 0, mainExe.Length);
            zip = ms.ToArray();
        }
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = ctx.Request.Url.AbsolutePath == "/version.txt" ? Encoding.ASCII.GetBytes("1") : zip;
                if (body == null) ctx.Response.StatusCode = 404;
                else await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
