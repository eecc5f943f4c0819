/*
 * Brings a game folder up to the version published by an update server, one version at a time. The
 * remote version comes from a text file and the local one from the configuration, and both must be
 * integers for any update to run. For each missing version, the matching zip is streamed to the
 * temp folder, extracted to a temp directory, copied over the game folder, and then recorded
 * through a callback or on the configuration. Progress goes to one callback taking a message and a
 * percent. Download reports its own 0–100, and installation spans 0–60 for extraction and 60–100
 * for copying.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Agent
{
    public sealed class GameUpdater
    {
        private readonly string _gameFolder;
        private readonly string _updateServerUrl;
        private readonly ILogger<GameUpdater> _logger;
        private readonly HttpClient _http;

        public GameUpdater(string gameFolder, string updateServerUrl, ILogger<GameUpdater> logger)
        {
            _gameFolder = gameFolder;
            // Trailing slashes are dropped so that appending /version.txt or /updates/ gives a
            // single slash.
            _updateServerUrl = updateServerUrl.TrimEnd('/');
            _logger = logger;
            // Each updater owns its own client, with a ten-minute timeout instead of the default
            // 100 seconds.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        /// <summary>
        /// Returns null instead of throwing on network, parse or cancellation failures, so callers
        /// treat null as "cannot tell".
        /// </summary>
        public async Task<string?> GetRemoteVersionAsync(CancellationToken ct = default)
        {
            try
            {
                var url = $"{_updateServerUrl}/version.txt";
                _logger.LogDebug("Fetching remote version from {Url}", url);
                var text = await _http.GetStringAsync(url, ct);
                var version = ParseVersionText(text);
                if (version == null)
                {
                    _logger.LogWarning("Could not parse version from remote");
                    return null;
                }
                _logger.LogInformation("Remote version: {Version}", version);
                return version;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch remote version");
                return null;
            }
        }

        private static string? ParseVersionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // Takes the last non-empty line, trimmed and stripped of quotes. For example,
            // "1\n\"175\"\r\n" gives 175. A trailing line of only spaces survives the split and
            // yields an empty string, which later compares as equal to any version.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                return null;
            var last = lines[^1].Trim();
            return last.Trim('"');
        }

        /// <summary>
        /// A missing version becomes "0", so against any numeric remote version of 1 or more, the
        /// first update applied is version 1.
        /// </summary>
        public string GetLocalVersion(AgentConfiguration config)
        {
            // Return version from config instead of version.txt
            return config.GameVersion ?? "0";
        }

        public async Task<bool> CheckForUpdatesAsync(AgentConfiguration config, CancellationToken ct = default)
        {
            try
            {
                var remoteVersion = await GetRemoteVersionAsync(ct);
                if (remoteVersion == null)
                    return false;

                // Compare with version from config (supports incremental updates)
                var localVersion = GetLocalVersion(config);
                // A result below zero means the remote number is higher. Non-numeric versions
                // compare as 0 and report no update.
                var needsUpdate = CompareVersions(localVersion, remoteVersion) < 0;
                
                _logger.LogInformation("Update check: local={Local}, remote={Remote}, available={Available}", 
                    localVersion, remoteVersion, needsUpdate);
                return needsUpdate;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for updates");
                return false;
            }
        }

        /// <summary>
        /// Returns (true, null) once the local version equals or passes the remote one, including
        /// when nothing was needed. Any exception, cancellation included, becomes (false, message),
        /// and versions applied before a failure stay recorded.
        /// </summary>
        public async Task<(bool Success, string? Error)> UpdateToLatestAsync(
            AgentConfiguration config,
            Action<string, int>? progress = null,
            CancellationToken ct = default,
            Func<string, Task>? onVersionApplied = null)
        {
            try
            {
                var remoteVersion = await GetRemoteVersionAsync(ct);
                if (remoteVersion == null)
                    return (false, "Cannot fetch remote version");

                var currentVersion = GetLocalVersion(config);
                _logger.LogInformation("Starting download version");

                // Walks versions one by one. With local 174 and remote 176, it downloads and
                // installs 175, then 176. Non-numeric versions compare as equal, so in that case
                // the loop does not run.
                while (CompareVersions(currentVersion, remoteVersion) < 0 && !ct.IsCancellationRequested)
                {
                    var nextVersion = IncrementVersion(currentVersion);
                    if (!await DownloadUpdateAsync(nextVersion, progress, ct))
                        return (false, $"Download failed for version {nextVersion}");

                    // Installation reads the zip from the same temp path the download wrote, both
                    // derived from nextVersion.
                    if (!await InstallUpdateAsync(nextVersion, progress, ct))
                        return (false, $"Installation failed for version {nextVersion}");

                    currentVersion = nextVersion;
                    // Each version is recorded right after its install rather than at the end, so
                    // a later failure leaves earlier versions counted as applied. With no
                    // callback, only this configuration object changes.
                    if (onVersionApplied != null)
                        await onVersionApplied(nextVersion);
                    else
                        config.GameVersion = nextVersion;
                    _logger.LogInformation("Successfully updated to version {Version}", currentVersion);
                }
                // A cancelled run is not up to date.
                ct.ThrowIfCancellationRequested();

                _logger.LogInformation("Game is now up-to-date at version {Version}", currentVersion);
                progress?.Invoke("Game is up-to-date", 100);
                return (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update process failed");
                return (false, ex.Message);
            }
        }

        private async Task<bool> DownloadUpdateAsync(string toVersion, Action<string, int>? progress, CancellationToken ct)
        {
            // One fixed temp path per version. File.Create below overwrites any file already left
            // there.
            var tempZipPath = GetTempZipPath(toVersion);
            try
            {
                var url = $"{_updateServerUrl}/updates/{toVersion}.zip";

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of buffered in memory. A non-success status throws, and the catch
                // turns that into false.
                using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    // -1 marks an unknown length, which switches the message to megabytes only and
                    // keeps the percent at 0.
                    var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                    var contentStream = await response.Content.ReadAsStreamAsync(ct);
                    using (contentStream)
                    using (var fileStream = File.Create(tempZipPath))
                    {
                        var buffer = new byte[65536];
                        int bytesRead;
                        long downloadedBytes = 0;
                        var lastReportTime = DateTime.UtcNow;
                        
                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            downloadedBytes += bytesRead;
                            
                            // Solo reportar cada 500ms para evitar saturación de UI
                            var now = DateTime.UtcNow;
                            if ((now - lastReportTime).TotalMilliseconds >= 500)
                            {
                                lastReportTime = now;
                                
                                string msg = $"[DOWNLOAD] v{toVersion}...";
                                int subPercent = 0;
                                
                                if (totalBytes > 0)
                                {
                                    // For example, 50 MB of 200 MB gives 25, and the message ends
                                    // "25% (50.0/200.0 MB)". The multiplication is done in long
                                    // before dividing.
                                    subPercent = (int)((downloadedBytes * 100) / totalBytes);
                                    var totalMB = totalBytes / (1024.0 * 1024.0);
                                    var downloadedMB = downloadedBytes / (1024.0 * 1024.0);
                                    msg = $"[DOWNLOAD] v{toVersion}... {subPercent}% ({downloadedMB:F1}/{totalMB:F1} MB)";
                                }
                                else
                                {
                                    // Fallback si no hay Content-Length (mostrar MB)
                                    var downloadedMB = downloadedBytes / (1024.0 * 1024.0);
                                    msg = $"[DOWNLOAD] v{toVersion}... {downloadedMB:F1} MB";
                                }
                                
                                progress?.Invoke(msg, subPercent);
                            }
                        }
                        await fileStream.FlushAsync(ct);
                    }
                }

                _logger.LogInformation("Download completed, reporting 100%");
                // Sent unthrottled after the loop, because the last throttled report is usually
                // below 100.
                progress?.Invoke($"[DOWNLOAD] v{toVersion} complete", 100);
                _logger.LogInformation("Download 100% reported");

                _logger.LogInformation("DownloadUpdateAsync returning true");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Download failed for version {Version}", toVersion);
                return false;
            }
        }

        private async Task<bool> InstallUpdateAsync(string toVersion, Action<string, int>? progress, CancellationToken ct)
        {
            var tempZipPath = GetTempZipPath(toVersion);
            // Extraction uses a temp directory named after the version. It is deleted first so
            // that files from an earlier run are not copied into the game.
            var extractPath = Path.Combine(Path.GetTempPath(), $"tallarel-update-{toVersion}");

            try
            {
                if (Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);

                // Fase Extracción: 0% a 60%
                progress?.Invoke("Unzipping Update. This could take several minutes depending on the speed of your PC", 0);

                using (var zip = ZipFile.OpenRead(tempZipPath))
                {
                    // Entries with an empty Name are directory entries. Their folders are instead
                    // created on demand for each file below.
                    var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                    var total = entries.Count;
                    var current = 0;
                    var lastReportTime = DateTime.UtcNow;

                    foreach (var entry in entries)
                    {
                        // GetFullPath resolves any .. segments so the prefix test sees the real
                        // destination. Appending the separator keeps a sibling folder whose name
                        // merely starts with the same text from passing.
                        var destPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                        if (!destPath.StartsWith(extractPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogWarning("ZIP entry skipped — path traversal attempt: {Entry}", entry.FullName);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                        
                        entry.ExtractToFile(destPath, true);
                        
                        current++;
                        var now = DateTime.UtcNow;
                        // Reports are at least 50 ms apart, so the last entries may go unreported.
                        // For example, 50 of 200 entries maps to 15 on the overall scale.
                        if (total > 0 && (now - lastReportTime).TotalMilliseconds >= 50) // Reporta cada 50ms
                        {
                            lastReportTime = now;
                            
                            // Mapear 0-100% de la extracción al rango de 0-60% total
                            int mappedGlobal = (int)((double)current / total * 60);
                            
                            progress?.Invoke($"[EXTRACT] {current}/{total}", mappedGlobal);
                        }
                    }
                }

                // Counted from disk after extraction, so skipped entries are excluded and the copy
                // phase's count ends exactly at this total.
                var totalFiles = Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories).Length;
                var currentFile = 0;
                
                _logger.LogInformation("Applying v{Version}: copying {Count} files", toVersion, totalFiles);
                // currentFile is passed by ref so the recursive copy keeps one running count
                // across all folders. A sub-percent of 50 becomes 60 + 20 = 80.
                ReplaceGameFiles(extractPath, _gameFolder, (msg, subPercent) => 
                {
                    // Fase Aplicación: 60% a 100%. subPercent llega de 0 a 100.
                    int mappedGlobal = 60 + (int)(subPercent * 0.4);
                    progress?.Invoke($"[APPLY] {msg}", mappedGlobal);
                }, totalFiles, ref currentFile);

                progress?.Invoke($"Version {toVersion} applied", 100);
                return true;
            }
            catch (IOException ioEx) when (ioEx.Message.Contains("insuficiente") || ioEx.Message.Contains("insufficient"))
            {
                // Out-of-space errors are recognized only by Spanish or English text in the
                // exception message. This message is also sent as progress with 0.
                var msg = "Espacio en disco insuficiente. Libera al menos 10 GB en la unidad de juego.";
                _logger.LogError(ioEx, msg);
                progress?.Invoke(msg, 0);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Installation failed for version {Version}", toVersion);
                return false;
            }
            finally
            {
                // Runs on success and on failure. Cleanup errors are swallowed so they cannot
                // replace the method's result.
                try
                {
                    if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                    if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
                }
                catch { }
            }
        }

        private string GetTempZipPath(string version)
        {
            // Download and install both derive the zip path here, so they must be given the same
            // version string.
            return Path.Combine(Path.GetTempPath(), $"tallarel-update-{version}.zip");
        }

        /// <summary>
        /// Copies each folder's files before recursing into its subfolders. Existing files are
        /// overwritten, and files that exist only in the target are left untouched.
        /// </summary>
        private void ReplaceGameFiles(string sourceDir, string targetDir, Action<string, int>? reportSubProgress, int totalFiles, ref int currentCount)
        {
            DirectoryInfo sourceDirInfo = new DirectoryInfo(sourceDir);
            
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);
            
            foreach (FileInfo file in sourceDirInfo.GetFiles())
            {
                string targetPath = Path.Combine(targetDir, file.Name);
                file.CopyTo(targetPath, true);
                
                currentCount++;
                
                // Evitamos inundar la UI y el Dispatcher (actualizamos cada 5 archivos)
                if (totalFiles > 0 && currentCount % 5 == 0)
                {
                    // Reports only on every fifth file. For example, file 5 of 400 gives 1%. When
                    // the total is not a multiple of 5, the final files go unreported, and the
                    // caller's own 100 follows.
                    int percent = (int)(((double)currentCount / totalFiles) * 100);
                    reportSubProgress?.Invoke($"{currentCount}/{totalFiles}", percent);
                }
            }
            
            foreach (DirectoryInfo subDir in sourceDirInfo.GetDirectories())
            {
                // The same counter is threaded through by ref so percentages stay relative to the
                // whole tree, not to one folder.
                ReplaceGameFiles(subDir.FullName, Path.Combine(targetDir, subDir.Name), reportSubProgress, totalFiles, ref currentCount);
            }
        }

        // Sobrecarga para compatibilidad retroactiva si alguien más llama sin los argumentos de progreso
        private void ReplaceGameFiles(string sourceDir, string targetDir)
        {
            // A total of 0 and a null reporter turn reporting off, and the resulting count is
            // discarded.
            int dummy = 0;
            ReplaceGameFiles(sourceDir, targetDir, null, 0, ref dummy);
        }

        private static int CompareVersions(string v1, string v2)
        {
            // If both versions are numeric, compare numerically
            if (int.TryParse(v1, out var num1) && int.TryParse(v2, out var num2))
            {
                // For example, "174" against "176" gives -1.
                return num1.CompareTo(num2);
            }
            // Returning 0 makes callers treat the two versions as equal, so no update runs.
            return 0; // Can't compare non-numeric versions
        }

        private static string IncrementVersion(string version)
        {
            // Increment numeric version (e.g., "174" → "175")
            if (int.TryParse(version, out var numVersion))
            {
                return (numVersion + 1).ToString();
            }
            // Fall back to original version if not numeric
            return version;
        }
    }
}
