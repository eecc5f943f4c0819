using System.IO.Compression;
using AgentUpdater;
using Xunit;

namespace AgentUpdater.Tests;

// Started by the updater as Launcher.exe (a copy of this assembly): it leaves a mark and exits.
static class LaunchMarker
{
    /// <summary>
    /// Any run of this assembly as Launcher.exe writes launched.txt, which Launched() waits for.
    /// </summary>
    static void Main() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launched.txt"), "launched");
}

// Runs against the portal stand-in, which serves https://updates.example from $PORTAL_FILES/updates.example.
public class UpdaterFormTests
{
    static readonly string Dir = AppContext.BaseDirectory;
    static readonly string Served = Path.Combine(Environment.GetEnvironmentVariable("PORTAL_FILES") ?? "", "updates.example");

    // Mono's Windows Forms posts every continuation to the first UI thread it saw, so all forms
    // run on this one thread.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Ui = StartUiThread();

    static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        // It runs in the background, so the test host can exit while the thread blocks on the
        // empty queue.
        var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        // Windows Forms windows need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    // Runs the window as Program does until it shows Retry or ends its message loop itself.
    static (string status, string detail, bool retry) RunUpdater()
    {
        (string, string, bool) seen = default;
        using var done = new ManualResetEventSlim();
        Ui.Add(() =>
        {
            var form = new UpdaterForm(Array.Empty<string>());
            using var poll = new System.Windows.Forms.Timer { Interval = 100 };
            poll.Tick += (_, _) =>
            {
                var labels = form.Controls.OfType<Label>().ToArray();
                // Labels are read by position: status first, then detail. Retry is the form's only
                // button.
                seen = (labels[0].Text, labels[1].Text, form.Controls.OfType<Button>().Single().Visible);
                // A visible Retry means the update has failed. Closing the form ends
                // Application.Run and releases done.
                if (seen.Item3) form.Close();
            };
            poll.Start();
            Application.Run(form);
            done.Set();
        });
        // Fails if the run neither shows Retry nor ends within 60 s.
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        return seen;
    }

    static void Serve(string version, Action<ZipArchive>? zip)
    {
        Directory.CreateDirectory(Served);
        File.WriteAllText(Path.Combine(Served, "launcher-version.txt"), version);
        var zipPath = Path.Combine(Served, "launcher.zip");
        File.Delete(zipPath);
        // When zip is null no package is served, so a download gets 404.
        if (zip != null) using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create)) zip(archive);
        // Removed so a mark left by an earlier test cannot satisfy Launched().
        File.Delete(Path.Combine(Dir, "launched.txt"));
    }

    static bool Launched()
    {
        // Waits up to 100 × 100 ms = 10 s for the mark.
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(Dir, "launched.txt")); i++) Thread.Sleep(100);
        return File.Exists(Path.Combine(Dir, "launched.txt"));
    }

    static void Add(ZipArchive zip, string name, byte[] content)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(content, 0, content.Length);
    }

    [Fact]
    public void MissingPackage_ShowsUpdateFailedWithReasonAndRetry()
    {
        File.Delete(Path.Combine(Dir, "Launcher.exe"));
        Serve("9.9.9", zip: null);

        var (status, detail, retry) = RunUpdater();

        Assert.Equal("Update failed", status);
        Assert.Contains("HTTP 404", detail);
        Assert.True(retry);
    }

    [Fact]
    public void SameVersion_RelaunchesWithoutDownloading()
    {
        // The served 1.2.3 is taken as the current version, so the launcher starts without the
        // missing package being fetched.
        File.Copy(typeof(LaunchMarker).Assembly.Location, Path.Combine(Dir, "Launcher.exe"), overwrite: true);
        Serve("1.2.3", zip: null);

        RunUpdater();

        Assert.True(Launched());
    }

    [Fact]
    public void NewerVersion_ExtractsPackageIntoItsFolderAndStartsLauncher()
    {
        File.Delete(Path.Combine(Dir, "Launcher.exe"));
        var updater = File.ReadAllBytes(Path.Combine(Dir, "AgentUpdater.exe"));
        Serve("1.2.4", zip =>
        {
            // The agent-1.2.4/ prefix is stripped, so files land directly in Dir.
            Add(zip, "agent-1.2.4/Launcher.exe", File.ReadAllBytes(typeof(LaunchMarker).Assembly.Location));
            Add(zip, "agent-1.2.4/data/readme.txt", "new"u8.ToArray());
            // The package's own AgentUpdater.exe and appsettings.json must be skipped, and the
            // entry climbing out with ../ must not be written.
            Add(zip, "agent-1.2.4/AgentUpdater.exe", "not the updater"u8.ToArray());
            Add(zip, "agent-1.2.4/appsettings.json", "{}"u8.ToArray());
            Add(zip, "agent-1.2.4/../../outside.txt", "escaped"u8.ToArray());
        });

        RunUpdater();

        Assert.True(Launched());
        Assert.Equal("new", File.ReadAllText(Path.Combine(Dir, "data", "readme.txt")));
        // Compared with the bytes read before the run, so the running updater stayed in place.
        Assert.Equal(updater, File.ReadAllBytes(Path.Combine(Dir, "AgentUpdater.exe")));
        Assert.False(File.Exists(Path.Combine(Dir, "appsettings.json")));
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(Dir, "..", "outside.txt"))));
    }
}
