/*
 * Starts the agent process. It clears other processes named Launcher and sets up Serilog for the
 * console, a log file and the status form. It loads AgentConfiguration from the first
 * appsettings.json it finds, routes SIPSorcery's internal logging into the same pipeline, and
 * builds the process manager, game updater and agent service. It then runs the tray application on
 * a dedicated STA thread behind an optional login dialog. Main blocks on that thread, so the
 * process ends when the UI loop returns.
 */
using Microsoft.Extensions.Logging;
using Serilog;

using System.IO;
using System.Reflection;

namespace Agent;

internal class Program
{
    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    internal static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);

    // Reattach to parent console
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern bool AttachConsole(int dwProcessId);

    private static void Main(string[] args) => RunConsoleApp(args);

    private static void RunConsoleApp(string[] args)
    {
        CoInitializeEx(IntPtr.Zero, 0x2); // COINIT_APARTMENTTHREADED

        // Kill orphan agent processes from previous crashes
        var myPid = Environment.ProcessId;
        // Kill(true) also ends each matched process's child tree. The current process is skipped
        // by PID. Errors such as a process already having exited or access being denied are
        // ignored, and each kill waits at most two seconds.
        foreach (var proc in System.Diagnostics.Process.GetProcessesByName("Launcher"))
        {
            if (proc.Id != myPid)
            {
                try { proc.Kill(true); proc.WaitForExit(TimeSpan.FromSeconds(2)); } catch { }
            }
        }

        // The value -1 attaches to the parent process's console, so console log output shows when
        // the agent is started from a terminal.
        AttachConsole(-1);
        // Logs the crash and flushes the sinks before the runtime terminates, otherwise buffered
        // file output could be lost.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "UNHANDLED EXCEPTION (terminating={IsTerminating})", e.IsTerminating);
            Log.CloseAndFlush();
        };

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        // Deleting the old file makes each run start a fresh log. Because rollOnFileSizeLimit is
        // false, Serilog stops writing to the file once it reaches 1 GiB instead of starting a new
        // one.
        var logFile = Path.Combine(AppContext.BaseDirectory, "launcher.log");
        if (File.Exists(logFile))
        {
            File.Delete(logFile);
        }

        // The global minimum is Debug, with SIPSorcery sources raised to Information. The filter
        // drops any event whose message template contains one of the listed fragments.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("SIPSorcery", Serilog.Events.LogEventLevel.Information)
            .Filter.ByExcluding(e => e.MessageTemplate.Text.Contains("SetSecurityContext")
                || e.MessageTemplate.Text.Contains("SendRtpPacket cannot")
                || e.MessageTemplate.Text.Contains("unrecognised well known media format")
                || e.MessageTemplate.Text.Contains("RTCPCompoundPacket did not recognise")
                || e.MessageTemplate.Text.Contains("Allocate request to turn:")
                || e.MessageTemplate.Text.Contains("error response for an Allocate")
                || e.MessageTemplate.Text.Contains("Mismatched allocation")
                || e.MessageTemplate.Text.Contains("SRTCP unprotect failed"))
            .WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logFile, outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Infinite, retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1_073_741_824,
                rollOnFileSizeLimit: false)
            .WriteTo.Sink(new StatusFormSink())
            .CreateLogger();

        // The variable is filled in only when it is unset or empty, so a value supplied by the
        // environment is kept.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AGENT_SECRET")))
        {
            Environment.SetEnvironmentVariable("AGENT_SECRET", "<AGENT_SECRET>");
        }

        var assemblyVersion = typeof(Program).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

        Log.Logger.Information("═══════════════════════════════════════════════════");
        Log.Logger.Information("  TALLAREL Agent v{Version}", assemblyVersion);
        Log.Logger.Information("═══════════════════════════════════════════════════");

        // Candidates are checked in this order, and the first existing file wins. The search
        // covers the executable directory, then the working directory, then an agent subfolder of
        // it.
        var configPath = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "agent", "appsettings.json"),
        }.FirstOrDefault(File.Exists);

        AgentConfiguration config;
        if (configPath != null)
        {
            var json = File.ReadAllText(configPath);
            // Matching is case-insensitive. A JSON literal null falls back to defaults, but
            // malformed JSON throws and is not caught here.
            config = System.Text.Json.JsonSerializer.Deserialize<AgentConfiguration>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AgentConfiguration();
            Log.Logger.Information("Loaded config from {Path}. ForceSendInput={Value}", configPath, config.ForceSendInput);
        }
        else
        {
            config = new AgentConfiguration();
            Log.Logger.Warning("No appsettings.json found. Using defaults. ForceSendInput={Value}", config.ForceSendInput);
        }

        // Trace lets every level through the Microsoft logging layer. The Serilog minimums
        // configured above still decide what is written.
        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddSerilog(Log.Logger).SetMinimumLevel(LogLevel.Trace);
        });

        try
        {
            // Reflection sets a non-public static Logger property so SIPSorcery's own diagnostics
            // go through Serilog. If the property is missing or setting it fails, only a warning
            // is logged and startup continues.
            var sipLogProp = typeof(SIPSorcery.Net.RTCPeerConnection).Assembly.GetType("SIPSorcery.Sys.Log")
                ?.GetProperty("Logger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (sipLogProp != null)
            {
                sipLogProp.SetValue(null, loggerFactory.CreateLogger("SIPSorcery"));
                Log.Logger.Information("SIPSorcery internal logging injected successfully.");
            }
            else
            {
                Log.Logger.Warning("SIPSorcery.Sys.Log.Logger property not found — no internal logs.");
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Warning("Failed to inject SIPSorcery internal logging: {Message}", ex.Message);
        }

        // With no config found, saves from the launcher go to appsettings.json in the executable
        // directory.
        var configPathFinal = configPath ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        var processManager = new ProcessManager(config, loggerFactory.CreateLogger<ProcessManager>());
        var updateServerUrl = config.UpdateServerUrl ?? "https://updates-cdn.belvirel.com";
        var gameFolder = Path.Combine(AppContext.BaseDirectory, "game");
        var gameUpdater = new GameUpdater(gameFolder, updateServerUrl, loggerFactory.CreateLogger<GameUpdater>());
        var agentService = new AgentService(config, loggerFactory, gameUpdater);

        // ─── UI thread (STA) ───
        TrayApp? trayApp = null;

        // WinForms needs an STA thread. The loggerFactory stays alive because Main waits on Join
        // before disposing it.
        var thread = new Thread(() =>
        {
            try
            {
                ApplicationConfiguration.Initialize();

                var formLogger = loggerFactory.CreateLogger<LauncherForm>();

                // Show login window if no token
                var hasToken = SecureStorage.TryGetToken(out var _);
                Log.Logger.Information("SecureStorage.TryGetToken result: {HasToken}", hasToken);
                // The login dialog appears only when SecureStorage holds no token. Any result
                // other than OK returns from the thread, so Main returns and the agent exits
                // without the tray.
                if (!hasToken)
                {
                    Log.Logger.Information("No token found, showing login window");
                    var loginWindow = new LoginWindow(loggerFactory.CreateLogger<LoginWindow>());
                    var result = loginWindow.ShowDialog();
                    Log.Logger.Information("Login window closed with result: {Result}", result);
                    if (result != DialogResult.OK)
                    {
                        Log.Logger.Information("User cancelled login, exiting");
                        return;
                    }
                }

                Log.Logger.Information("Creating LauncherForm");
                var launcherForm = new LauncherForm(processManager, gameUpdater, config, configPathFinal, formLogger, "2.1");
                Log.Logger.Information("Creating TrayApp");
                trayApp = new TrayApp(agentService, launcherForm, config, configPathFinal, processManager, gameUpdater, loggerFactory);

                Log.Logger.Information("Starting Application.Run");
                Application.Run(trayApp);
                Log.Logger.Information("Application.Run completed");
            }
            catch (Exception ex)
            {
                Log.Logger.Fatal(ex, "Fatal error in UI thread");
                // Rethrowing on this thread makes the exception unhandled, so the handler
                // registered above logs it and flushes before the process terminates.
                throw;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Name = "UI";
        thread.Start();
        thread.Join();
    }
}
