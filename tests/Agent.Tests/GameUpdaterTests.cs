using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

public class GameUpdaterTests
{
    [Fact]
    public async Task AppliesNumericVersionsInOrder_ThenReportsAMissingZip()
    {
        var files = new ConcurrentDictionary<string, byte[]>
        {
            ["/version.txt"] = Encoding.ASCII.GetBytes("1\n2\n"),
            ["/updates/1.zip"] = Zip(("main.exe", "v1"), ("Data/a.txt", "one")),
            ["/updates/2.zip"] = Zip(("main.exe", "v2")),
        };
        using var server = Serve(files, out var url);
        var gameDir = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid());
        var config = new AgentConfiguration { GameVersion = "0" };
        var updater = new GameUpdater(gameDir, url, NullLogger<GameUpdater>.Instance);
        var progress = new List<string>();

        Assert.True(await updater.CheckForUpdatesAsync(config));
        var (ok, error) = await updater.UpdateToLatestAsync(config, (m, _) => progress.Add(m));

        Assert.True(ok, error);
        Assert.Equal("2", config.GameVersion);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(gameDir, "main.exe")));
        Assert.Equal("one", File.ReadAllText(Path.Combine(gameDir, "Data", "a.txt")));
        Assert.Equal(new[] { "Version 1 applied", "Version 2 applied" }, progress.Where(m => m.StartsWith("Version")));
        Assert.Contains("[DOWNLOAD] v2 complete", progress);

        files["/version.txt"] = Encoding.ASCII.GetBytes("3");
        Assert.Equal((false, "Download failed for version 3"), await updater.UpdateToLatestAsync(config));
        Directory.Delete(gameDir, true);
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(text);
        return ms.ToArray();
    }

    // The update server: the given paths, 404 for the rest.
    private static HttpListener Serve(ConcurrentDictionary<string, byte[]> files, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                if (files.TryGetValue(ctx.Request.Url.AbsolutePath, out var body))
                    await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
