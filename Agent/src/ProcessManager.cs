using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Starts, finds and stops the game client. Program and AgentService each hold one, so every answer
/// is read from the running processes rather than from what one instance started.
/// </summary>
public sealed class ProcessManager
{
    // The file in the game folder that the client reads its resolution and window mode from at start.
    private const string SettingsFileName = "settings.ini";

    private readonly AgentConfiguration _config;
    private readonly ILogger<ProcessManager> _logger;

    public ProcessManager(AgentConfiguration config, ILogger<ProcessManager> logger)
    {
        _config = config;
        _logger = logger;
    }

    public bool IsGameRunning => GameProcesses().Any();

    public async Task<int> StartGameDirectAsync(Func<string, Task>? progress = null, CancellationToken ct = default)
    {
        var exe = _config.GameExecutable;
        if (!File.Exists(exe))
        {
            _logger.LogError("Game executable not found: {Path}", exe);
            if (progress != null) await progress("No se encontró el juego");
            return -1;
        }
        ct.ThrowIfCancellationRequested();
        try
        {
            if (progress != null) await progress($"Abriendo {Path.GetFileName(exe)}...");
            var proc = Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
            })!;
            _logger.LogInformation("Game started: PID {Pid}", proc.Id);
            if (progress != null) await progress($"Juego iniciado (PID {proc.Id})");
            return proc.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not start the game {Path}", exe);
            if (progress != null) await progress("No se pudo iniciar el juego");
            return -1;
        }
    }

    public async Task StopGameAsync()
    {
        foreach (var proc in GameProcesses())
        {
            try
            {
                proc.Kill();
                await Task.Run(() => proc.WaitForExit(10_000));
                _logger.LogInformation("Game ended: PID {Pid}", proc.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not end game PID {Pid}", proc.Id);
            }
        }
    }

    /// <summary>
    /// Writes "Resolution=WxH" and "WindowMode=N" to settings.ini in the game folder. A resolution
    /// already stored there is kept unless forceOverwrite.
    /// </summary>
    public void SaveGameResolution(string resolution, int windowMode, bool forceOverwrite)
    {
        var path = Path.Combine(Path.GetDirectoryName(_config.GameExecutable)!, SettingsFileName);
        try
        {
            if (!forceOverwrite && File.Exists(path))
            {
                var stored = File.ReadAllLines(path).FirstOrDefault(l => l.StartsWith("Resolution="));
                if (stored != null) resolution = stored.Substring("Resolution=".Length);
            }
            File.WriteAllLines(path, new[] { $"Resolution={resolution}", $"WindowMode={windowMode}" });
            _logger.LogInformation("Game settings saved: {Resolution}, window mode {Mode}", resolution, windowMode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save game settings to {Path}", path);
        }
    }

    /// <summary>Processes whose executable is GameExecutable.</summary>
    private IEnumerable<Process> GameProcesses()
    {
        foreach (var proc in Process.GetProcesses())
        {
            string?[] paths;
            try
            {
                // Under Mono a managed game runs as the runtime, whose MainModule is mono itself;
                // its command line (runtime, then the exe path) names the game.
                var cmdline = $"/proc/{proc.Id}/cmdline";
                paths = File.Exists(cmdline) ? File.ReadAllText(cmdline).Split('\0') : new[] { proc.MainModule?.FileName };
            }
            catch
            {
                continue; // exited meanwhile, or access denied
            }
            if (paths.Any(p => string.Equals(p, _config.GameExecutable, StringComparison.OrdinalIgnoreCase)))
                yield return proc;
        }
    }

    public static bool IsProcessConnectedToServer(int pid, string ip)
    {
        var address = IPAddress.Parse(ip);
        var size = 0;
        var buffer = IntPtr.Zero;
        try
        {
            uint result;
            // The table can grow between the size query and the read; then the size is asked again.
            while ((result = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0)) == ERROR_INSUFFICIENT_BUFFER)
            {
                Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(size);
            }
            if (result != 0) return false;

            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
            for (var i = 0; i < count; i++)
            {
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(buffer + 4 + i * rowSize);
                if (row.owningPid == pid && row.state == MIB_TCP_STATE_ESTAB && new IPAddress(row.remoteAddr).Equals(address))
                    return true;
            }
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private const int AF_INET = 2;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint MIB_TCP_STATE_ESTAB = 5;

    private enum TCP_TABLE_CLASS { TCP_TABLE_OWNER_PID_ALL = 5 }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public uint localPort;
        public uint remoteAddr;
        public uint remotePort;
        public uint owningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS tableClass, int reserved);
}
