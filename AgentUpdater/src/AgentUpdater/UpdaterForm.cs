using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AgentUpdater;

public sealed class UpdaterForm : Form
{
    const string ZipUrl     = "https://updates.example/launcher.zip";
    /// <summary>
    /// The response body is trimmed and then parsed with Version.TryParse.
    /// </summary>
    const string VersionUrl = "https://updates.example/launcher-version.txt";

    // Files in the zip that are never overwritten while running
    static readonly string[] SkipFiles = { "AgentUpdater.exe", "appsettings.json" };

    /// <summary>
    /// Every failure is swallowed, so logging can never stop an update. Timestamps use local time,
    /// one line per call.
    /// </summary>
    static void LogToFile(string message)
    {
        try
        {
            var logPath = Path.Combine(AppContext.BaseDirectory, "updater-debug.log");
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\n");
        }
        catch { }
    }

    /// <summary>
    /// Created on first use and kept for the life of the process, so Retry reuses the same client
    /// and its 5-minute timeout.
    /// </summary>
    static HttpClient? _http;

    static HttpClient GetHttpClient()
    {
        if (_http == null)
        {
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            _http.DefaultRequestHeaders.Add("User-Agent", "TALLARELAgent-Updater/1.0");
        }
        return _http;
    }

    readonly string[]    _args;
    readonly Label       _statusLabel;
    readonly Label       _progressLabel;
    readonly ProgressBar _progressBar;
    readonly Button      _retryButton;

    public UpdaterForm(string[] args)
    {
        LogToFile("UpdaterForm constructor started");
        _args = args;
        try
        {
            Text            = "TALLAREL Agent Updater";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ClientSize      = new Size(460, 165);
            StartPosition   = FormStartPosition.CenterScreen;
            ControlBox      = false;   // no close button while running
            TopMost         = true;
            LogToFile("Form properties set");
        }
        catch (Exception ex)
        {
            LogToFile("Error in form properties: " + ex.Message);
            throw;
        }

        try
        {
            _statusLabel = new Label
            {
                Text     = "Starting update...",
                Location = new Point(20, 18),
                Size     = new Size(420, 22),
                Font     = new Font("Segoe UI", 10f)
            };
            LogToFile("StatusLabel created");

            _progressBar = new ProgressBar
            {
                Location = new Point(20, 52),
                Size     = new Size(420, 22),
                Minimum  = 0,
                Maximum  = 100
            };
            LogToFile("ProgressBar created");

            _progressLabel = new Label
            {
                Text      = "",
                Location  = new Point(20, 82),
                Size      = new Size(420, 40),
                Font      = new Font("Segoe UI", 8.5f),
                ForeColor = Color.Gray
            };
            LogToFile("ProgressLabel created");

            _retryButton = new Button
            {
                Text     = "Retry",
                Location = new Point(175, 128),
                Size     = new Size(110, 28),
                Visible  = false
            };
            // Retry reruns the whole sequence, including closing Launcher and the version check.
            _retryButton.Click += (_, _) => StartUpdate();
            LogToFile("RetryButton created");

            Controls.AddRange(new Control[] { _statusLabel, _progressBar, _progressLabel, _retryButton });
            LogToFile("Controls added");

            // The update starts on Load, once the window handle exists. The Invoke calls in
            // SetStatus, SetProgress and ShowError rely on that handle.
            Load += (_, _) => StartUpdate();
            LogToFile("Load event added");
        }
        catch (Exception ex)
        {
            LogToFile("Error in constructor controls: " + ex.Message + " - " + ex.StackTrace);
            throw;
        }
    }

    void StartUpdate()
    {
        // Undoes what ShowError set, so a retry starts from the normal look.
        _retryButton.Visible      = false;
        _progressLabel.Text       = "";
        _progressLabel.ForeColor  = Color.Gray;
        _statusLabel.ForeColor    = SystemColors.ControlText;
        ControlBox                = false;
        // The task is not awaited. RunUpdateAsync catches every exception itself and reports it
        // through ShowError.
        _ = RunUpdateAsync();
    }

    async Task RunUpdateAsync()
    {
        try
        {
            LogToFile("[RUN] KillRunningAgent");
            KillRunningAgent();
            // Waits 1.5 s after closing Launcher before any of its files are read or replaced.
            await Task.Delay(1500);

            LogToFile("[RUN] IsAlreadyUpToDate check...");
            if (await IsAlreadyUpToDateAsync())
            {
                LogToFile("[RUN] Already up to date — relaunching");
                SetStatus("Ya está actualizado.");
                SetProgress(100, "");
                await Task.Delay(1000);
                // If LaunchNewAgent throws, Exit is skipped and the catch shows the error instead.
                LaunchNewAgent();
                Application.Exit();
                return;
            }

            LogToFile("[RUN] Starting download");
            var zipPath = await DownloadZipAsync();
            LogToFile("[RUN] Download done: " + zipPath);
            // Extraction runs on a pool thread. Its progress calls reach the form through Invoke.
            await Task.Run(() => ExtractZip(zipPath));
            LogToFile("[RUN] Extract done — relaunching");

            SetStatus("Actualización completa. Iniciando...");
            SetProgress(100, "");
            await Task.Delay(500);
            LaunchNewAgent();
            LogToFile("[RUN] LaunchNewAgent done — calling Application.Exit()");
            Application.Exit();
            LogToFile("[RUN] Application.Exit() called");
        }
        catch (Exception ex)
        {
            LogToFile("[RUN] EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            ShowError(ex.Message);
        }
    }

    void KillRunningAgent()
    {
        SetStatus("Closing TALLAREL Launcher...");
        try
        {
            // Matches every process named Launcher, whatever folder it runs from.
            var procs = Process.GetProcessesByName("Launcher");
            foreach (var p in procs)
            {
                // Each process gets at most 3 s to exit, and a failure for one does not stop the
                // others.
                try { p.Kill(); p.WaitForExit(3000); }
                catch { }
            }
            SetProgress(25, procs.Length > 0 ? "Launcher closed." : "Launcher already closed.");
        }
        catch { SetProgress(25, "Launcher check skipped."); }
    }

    async Task<bool> IsAlreadyUpToDateAsync()
    {
        // Any failure here answers false, which leads to a full download. That covers a missing
        // file, a network error and an unparsable version.
        try
        {
            SetStatus("Checking version...");
            string exeDir = AppContext.BaseDirectory;
            string launcherPath = Path.Combine(exeDir, "Launcher.exe");
            
            if (!File.Exists(launcherPath))
                return false;

            var localVersion = FileVersionInfo.GetVersionInfo(launcherPath).FileVersion?.Trim();
            if (string.IsNullOrEmpty(localVersion))
                return false;

            // The version check has its own 10 s limit, shorter than the client's 5-minute
            // timeout.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            var serverVersion = (await GetHttpClient().GetStringAsync(VersionUrl, cts.Token)).Trim();

            // Parse versions
            if (!Version.TryParse(localVersion, out var local)) return false;
            if (!Version.TryParse(serverVersion, out var server)) return false;

            // Compare the first three parts
            return local.ToString(3) == server.ToString(3);
        }
        catch { return false; }
    }

    async Task<string> DownloadZipAsync()
    {
        SetStatus("Downloading update package...");

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            resp = await GetHttpClient().GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (HttpRequestException ex)
        {
            throw new Exception(
                "Could not connect to the update server.\n" +
                "Check your internet connection and try again.\n\n" +
                "Details: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            // The client's timeout surfaces as TaskCanceledException.
            throw new Exception("Download timed out after 5 minutes.\nCheck your internet connection and try again.");
        }

        if (!resp.IsSuccessStatusCode)
        {
            resp.Dispose();  // releases the connection before Retry asks again
            throw new Exception(
                $"Update server returned HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).\n" +
                $"The update package may not be available yet — try again later.\n\n" +
                $"URL: {ZipUrl}");
        }

        // -1 marks an unknown length, and the loop then reports megabytes only.
        long total = resp.Content.Headers.ContentLength ?? -1L;
        // The package is written into the agent folder itself, replacing any earlier file of this
        // name.
        var tmpPath = Path.Combine(AppContext.BaseDirectory, "Agent_update.zip");

        using var src  = await resp.Content.ReadAsStreamAsync();
        using var dest = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer   = new byte[81920];
        long received = 0;
        int  read;

        while ((read = await src.ReadAsync(buffer)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read));
            received += read;
            if (total > 0)
            {
                // Multiplying in long before dividing avoids overflow. Example: 5,242,880 of
                // 20,971,520 bytes gives 25 and shows 5.0 MB / 20.0 MB.
                var pct   = (int)(received * 100L / total);
                var mbGot = received / 1_048_576.0;
                var mbTot = total    / 1_048_576.0;
                SetProgress(pct, $"Downloading... {mbGot:F1} MB / {mbTot:F1} MB");
            }
            else
            {
                var mbGot = received / 1_048_576.0;
                SetProgress(0, $"Downloading... {mbGot:F1} MB received");
            }
        }

        return tmpPath;
    }

    void ExtractZip(string zipPath)
    {
        SetStatus("Extracting files...");
        string exeDir = AppContext.BaseDirectory;
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // An empty archive skips the loop, so a zero total is never used as a divisor.
            int total = archive.Entries.Count;
            int done  = 0;

            // Strip the zip's common root folder, if any, so files land directly in the agent folder.
            var rootPrefix = GetZipRootPrefix(archive);

            foreach (var entry in archive.Entries)
            {
                done++;
                SetProgress((int)(done * 100L / total), $"Extracting {done} of {total}...");

                // rootPrefix is non-null only when every entry starts with it.
                var entryName = rootPrefix != null && entry.FullName.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    ? entry.FullName[rootPrefix.Length..]
                    : entry.FullName;

                var fileName = Path.GetFileName(entryName);
                // Directory entries end in '/', so their file name is empty and they are skipped.
                // Folders are created below as files need them.
                if (string.IsNullOrEmpty(fileName))   continue;
                // Matched on the file name alone, so a skipped name is left untouched in every
                // subfolder too.
                if (SkipFiles.Any(s => string.Equals(s, fileName, StringComparison.OrdinalIgnoreCase))) continue;

                // GetFullPath resolves '..' segments, and any entry whose result is not under
                // exeDir is skipped.
                var destPath = Path.GetFullPath(Path.Combine(exeDir, entryName));
                if (!destPath.StartsWith(exeDir, StringComparison.OrdinalIgnoreCase)) continue;

                var destDir = Path.GetDirectoryName(destPath)!;
                if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

                ExtractEntryWithRetry(entry, destPath);
            }
        }
        catch (Exception ex)
        {
            throw new Exception(
                "Failed to extract the update package.\n" +
                "Make sure no files in the agent folder are open or locked.\n\n" +
                "Details: " + ex.Message);
        }
        finally
        {
            // The package is deleted on success and on failure alike, so Retry always downloads it
            // again.
            try { File.Delete(zipPath); } catch { }
        }
    }

    static void ExtractEntryWithRetry(System.IO.Compression.ZipArchiveEntry entry, string destPath)
    {
        // New content goes to a sibling temp file first, so a failed extract leaves the existing
        // file as it was.
        var tmpPath = destPath + ".__new__";
        var bakPath = destPath + ".__old__";

        try
        {
            entry.ExtractToFile(tmpPath, overwrite: true);

            if (File.Exists(destPath))
            {
                // File.Replace swaps the new file in and moves the old one to bakPath. A failed
                // delete of that backup is ignored and leaves a .__old__ file behind.
                File.Replace(tmpPath, destPath, bakPath);
                try { File.Delete(bakPath); } catch { }
            }
            else
            {
                File.Move(tmpPath, destPath);
            }
        }
        catch
        {
            // The temp file is removed and the error rethrown. ExtractZip wraps it, and the
            // remaining entries are not extracted.
            try { File.Delete(tmpPath); } catch { }
            throw;
        }
    }

    // Returns the common root folder inside the zip (e.g. "agent-main/"),
    // or null if the zip is flat (files at root level).
    static string? GetZipRootPrefix(System.IO.Compression.ZipArchive archive)
    {
        // Example: entries "agent-main/Launcher.exe" and "agent-main/lib/a.dll" give
        // "agent-main/". A root-level entry, a second top folder or an empty archive gives null.
        string? prefix = null;
        foreach (var entry in archive.Entries)
        {
            var slash = entry.FullName.IndexOf('/');
            if (slash < 0) return null;
            var candidate = entry.FullName[..(slash + 1)];
            if (prefix == null) prefix = candidate;
            else if (!string.Equals(prefix, candidate, StringComparison.OrdinalIgnoreCase)) return null;
        }
        return prefix;
    }

    void LaunchNewAgent()
    {
        string exeDir = AppContext.BaseDirectory;
        SetStatus("Launching TALLAREL Launcher...");
        var launcherExe = Path.Combine(exeDir, "Launcher.exe");
        LogToFile($"[LAUNCH] launcherExe={launcherExe}, exists={File.Exists(launcherExe)}");

        if (!File.Exists(launcherExe))
            throw new Exception(
                "Launcher.exe not found after extraction.\n" +
                "The update package may be incomplete.\n\n" +
                "Expected path: " + launcherExe);

        // Remove Zone.Identifier so Windows doesn't block it
        try { File.Delete(launcherExe + ":Zone.Identifier"); } catch { }

        // With UseShellExecute false the file is started directly, in the agent folder rather than
        // the updater's current directory.
        var proc = Process.Start(new ProcessStartInfo
        {
            FileName         = launcherExe,
            UseShellExecute  = false,
            WorkingDirectory = AppContext.BaseDirectory
        });
        LogToFile($"[LAUNCH] Process.Start returned PID={proc?.Id}");
    }

    void ShowError(string message)
    {
        // These UI helpers can be called from the extraction thread. Invoke runs them on the UI
        // thread and waits, so updates apply in call order.
        if (InvokeRequired) { Invoke(new Action(() => ShowError(message))); return; }
        _statusLabel.Text      = "Update failed";
        _statusLabel.ForeColor = Color.FromArgb(192, 0, 0);
        _progressBar.Value     = 0;
        _progressLabel.Text      = message;
        _progressLabel.ForeColor = Color.FromArgb(160, 0, 0);
        _retryButton.Visible     = true;
        // ControlBox comes back only on failure, so the window can be closed then but not during
        // an update.
        ControlBox               = true;
    }

    void SetStatus(string text)
    {
        if (InvokeRequired) { Invoke(new Action(() => SetStatus(text))); return; }
        _statusLabel.Text = text;
    }

    void SetProgress(int pct, string detail)
    {
        if (InvokeRequired) { Invoke(new Action(() => SetProgress(pct, detail))); return; }
        if (_progressBar.Style != ProgressBarStyle.Continuous)
            _progressBar.Style = ProgressBarStyle.Continuous;
        // ProgressBar.Value throws outside Minimum..Maximum, so the value is clamped to 0..100.
        _progressBar.Value      = Math.Clamp(pct, 0, 100);
        _progressLabel.Text     = detail;
    }
}
