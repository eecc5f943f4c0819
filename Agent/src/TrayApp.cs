/*
 * Runs the agent as a tray application. The constructor builds the tray icon and its menu, and
 * wires the update checker into the launcher form. It also queues one-shot idle handlers that open
 * the launcher and the panel once the message loop runs, and starts the agent service without
 * awaiting it. Menu items and icon clicks go to handlers that create or reactivate the launcher,
 * panel, status and login forms, rebuilding any that were disposed. Background work returns to the
 * UI thread through the synchronization context captured in the constructor. Exit and an available
 * update both stop the agent service, hide the icon and end the application.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly AgentService _agentService;
    /// <summary>
    /// Not readonly because ActivateLauncher replaces it with a new form once the previous one has
    /// been closed and disposed.
    /// </summary>
    private LauncherForm _launcherForm;
    private readonly AgentConfiguration _config;
    private readonly string _configPath;
    private readonly ILogger<TrayApp> _logger;
    /// <summary>
    /// Captured on the constructing thread so that Post calls from background tasks run their form
    /// and tray work there.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    private readonly UpdateChecker _updateChecker;
    public UpdateChecker UpdateChecker => _updateChecker;
    private readonly ProcessManager _processManager;
    private readonly GameUpdater _gameUpdater;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Null until first opened; OnStatus and OnOpenPanel create these lazily and create new ones
    /// after disposal.
    /// </summary>
    private StatusForm _statusForm;
    private AgentPanel _agentPanel;

    public TrayApp(AgentService agentService, LauncherForm launcherForm, AgentConfiguration config, string configPath, ProcessManager processManager, GameUpdater gameUpdater, ILoggerFactory loggerFactory)
    {
        _agentService = agentService;
        _launcherForm = launcherForm;
        _config = config;
        _configPath = configPath;
        _processManager = processManager;
        _gameUpdater = gameUpdater;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<TrayApp>();

        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Launcher", null, OnOpenLauncher);
        trayMenu.Items.Add("Panel", null, OnOpenPanel);
        trayMenu.Items.Add("Lock Screen", null, OnLockScreen);
        trayMenu.Items.Add("Log Registry", null, OnStatus);
        trayMenu.Items.Add("-");
        trayMenu.Items.Add("Log out", null, OnLogout);
        trayMenu.Items.Add("-");
        trayMenu.Items.Add("Exit", null, OnExit);

        using var iconStream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Agent.assets.icon.ico");

        // If the embedded icon resource is absent, the stream is null and the stock application
        // icon is used instead.
        var icon = iconStream != null ? new Icon(iconStream) : SystemIcons.Application;

        // When no context is installed yet, the base SynchronizationContext is used, and its Post
        // queues work to the thread pool rather than to a UI thread.
        _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();

        _trayIcon = new NotifyIcon
        {
            Icon = icon,
            Text = "TALLAREL Agent",
            Visible = true,
            ContextMenuStrip = trayMenu
        };

        // Only left clicks open the windows; right clicks are left to the context menu.
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                OnTrayIconClick(null, EventArgs.Empty);
            }
        };
        _trayIcon.DoubleClick += (_, _) => OnOpenPanel(null, EventArgs.Empty);

        // Start update checker — feed it into the launcher form for the Update Client button
        _updateChecker = new UpdateChecker(loggerFactory.CreateLogger<UpdateChecker>());
        _updateChecker.UpdateAvailable += OnUpdateAvailable;
        _launcherForm.SetUpdateChecker(_updateChecker);
        _updateChecker.Start();

        // Hardcoded game executable
        _logger.LogInformation("Game executable (hardcoded): {Executable}", _config.GameExecutable);

        // Idle is raised each time the message loop runs out of messages, so both handlers remove
        // themselves on first run and the forms open once the loop is running.
        Application.Idle += OpenLauncherOnce;
        Application.Idle += OpenPanelOnce;

        // Fire-and-forget: StartAgentAsync logs its own failures, so the constructor returns
        // without waiting for the service.
        _ = StartAgentAsync();
    }

    private async Task StartAgentAsync()
    {
        try
        {
            // The handlers are attached before StartAsync runs, so requests raised during startup
            // reach them.
            _agentService.MinimizeAgentPanelRequested += OnMinimizeAgentPanel;
            _agentService.MinimizeLauncherRequested += OnMinimizeLauncher;
            await _agentService.StartAsync();
        }
        catch (Exception ex)
        {
            // A crash is only logged; the tray application keeps running after this.
            _logger.LogCritical(ex, "AgentService crashed");
        }
    }

    private void OnMinimizeAgentPanel()
    {
        // Skipped when the panel was never opened, has been closed, or is already minimized.
        if (_agentPanel != null && !_agentPanel.IsDisposed && _agentPanel.WindowState != FormWindowState.Minimized)
        {
            _agentPanel.WindowState = FormWindowState.Minimized;
            _logger.LogInformation("Agent panel minimized for remote launch");
        }
    }

    private void OnMinimizeLauncher()
    {
        if (!_launcherForm.IsDisposed && _launcherForm.Visible)
        {
            _launcherForm.WindowState = FormWindowState.Minimized;
            _logger.LogInformation("Launcher minimized for remote launch");
        }
    }

    public void ActivatePanel()
    {
        // Posted so callers on any thread can open the panel; OnOpenPanel then runs on the
        // captured UI context.
        _uiContext.Post(_ => OnOpenPanel(null, EventArgs.Empty), null);
    }

    public void ActivateLauncher()
    {
        _uiContext.Post(_ =>
        {
            if (_launcherForm.IsDisposed)
            {
                _logger.LogInformation("LauncherForm was disposed, recreating...");
                var launcherLogger = _loggerFactory.CreateLogger<LauncherForm>();
                // A closed launcher is rebuilt from the stored dependencies and handed the same
                // update checker as the first one.
                _launcherForm = new LauncherForm(_processManager, _gameUpdater, _config, _configPath, launcherLogger, "2.1");
                _launcherForm.SetUpdateChecker(_updateChecker);
                _launcherForm.Show();
            }
            else
            {
                _launcherForm.RestoreFromTray();
            }
        }, null);
    }

    private void OnLockScreen(object sender, EventArgs e)
    {
        var settings = AgentPanelSettings.Load();
        var password = settings.BlockScreenPassword;
        // An empty or missing password stops here with a warning, so Toggle is only called with a
        // configured password.
        if (string.IsNullOrEmpty(password))
        {
            MessageBox.Show("Configure una contraseña en Panel → Settings.", "TALLAREL Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        ScreenLockManager.Toggle(password);
    }

    private void OnStatus(object sender, EventArgs e)
    {
        // An open status form is reused and brought forward; a closed one is disposed, so a new
        // form takes its place.
        if (_statusForm == null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm();
            _statusForm.Show();
        }
        else
        {
            _statusForm.BringToFront();
        }
    }

    private void OpenLauncherOnce(object sender, EventArgs e)
    {
        // Unsubscribe first: Idle fires repeatedly, and this must open the launcher only once.
        Application.Idle -= OpenLauncherOnce;
        OnOpenLauncher(null, EventArgs.Empty);
    }

    private void OnTrayIconClick(object sender, EventArgs e)
    {
        // A single left click opens or restores both the launcher and the panel.
        OnOpenLauncher(null, EventArgs.Empty);
        OnOpenPanel(null, EventArgs.Empty);
    }

    private void OnOpenLauncher(object sender, EventArgs e)
    {
        ActivateLauncher();
    }

    private void OpenPanelOnce(object sender, EventArgs e)
    {
        Application.Idle -= OpenPanelOnce;
        OnOpenPanel(null, EventArgs.Empty);
    }

    private void OnOpenPanel(object sender, EventArgs e)
    {
        if (_agentPanel == null || _agentPanel.IsDisposed)
        {
            // Holds the delegate the panel registers, so the FormClosed handler below can remove
            // that same delegate.
            Action<AgentConnectionState, int>? panelStateHandler = null;
            // The callbacks supply balloon notifications, login, logout, the stored token (empty
            // string when none), connection-state updates, and reading or renaming the agent name.
            // The second callback does nothing.
            _agentPanel = new AgentPanel(
                (title, msg) => _trayIcon.ShowBalloonTip(5000, title, msg, ToolTipIcon.Info),
                () => { },
                () => ShowLogin(),
                () => OnLogout(null, EventArgs.Empty),
                () => SecureStorage.LoadToken() ?? "",
                stateHandler => {
                    panelStateHandler = stateHandler;
                    _agentService.ConnectionStateChanged += stateHandler;
                    // Replays the current state and retry delay at once, so the panel shows them
                    // without waiting for the next change.
                    stateHandler(_agentService.CurrentConnectionState, _agentService.ConnectionRetryIn);
                },
                () => _config.AgentName,
                name => {
                    _config.AgentName = name;
                    // The save is not awaited; ForceReconnect runs immediately, without waiting
                    // for the save to finish.
                    _config.SaveAsync(_configPath);
                    _agentService.ForceReconnect();
                });
            // A closed panel is not called again, so a reopened one is the only subscriber.
            _agentPanel.FormClosed += (_, _) => _agentService.ConnectionStateChanged -= panelStateHandler;
            _agentPanel.Show();
        }
        else
        {
            _agentPanel.BringToFront();
            // An existing minimized panel is restored to normal size as well as brought forward.
            if (_agentPanel.WindowState == FormWindowState.Minimized)
                _agentPanel.WindowState = FormWindowState.Normal;
        }
    }

    private void OnLogout(object sender, EventArgs e)
    {
        // The token is cleared and Play is disabled before streaming stops, so the UI shows the
        // logged-out state at once.
        SecureStorage.ClearToken();
        _launcherForm.DisablePlay();
        // Stopping the stream and then reconnecting run in that order on the thread pool, which
        // keeps the UI thread free for the login dialog that follows.
        _ = Task.Run(async () =>
        {
            await _agentService.StopStreamingAsync();
            _agentService.ForceReconnect();
        });
        ShowLogin();
    }

    private void ShowLogin()
    {
        // ShowDialog blocks until the login form closes; the using statement disposes it
        // afterwards.
        using var form = new LoginForm(_agentService);
        form.ShowDialog();
    }

    /// <summary>
    /// Handles the checker's UpdateAvailable event, which carries the remote version string.
    /// </summary>
    private void OnUpdateAvailable(string newVersion)
    {
        _logger.LogInformation("UPDATE AVAILABLE: {NewVersion}", newVersion);

        _trayIcon.ShowBalloonTip(5000, "TALLAREL Agent",
            $"Versión {newVersion} disponible. Actualizando...",
            ToolTipIcon.Info);

        var updaterPath = Path.Combine(AppContext.BaseDirectory, "AgentUpdater.exe");
        _logger.LogInformation("Looking for AgentUpdater.exe at: {Path}", updaterPath);

        // Without the updater executable, nothing is launched and the agent keeps running; only an
        // error balloon is shown.
        if (File.Exists(updaterPath))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    _logger.LogInformation("Starting AgentUpdater.exe from: {Path}", updaterPath);
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = updaterPath,
                        UseShellExecute = true,
                        WorkingDirectory = AppContext.BaseDirectory
                    });
                    _logger.LogInformation("AgentUpdater started with PID: {PID}", process?.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to start AgentUpdater.exe");
                    _uiContext.Post(_ =>
                        _trayIcon.ShowBalloonTip(5000, "TALLAREL Agent",
                            $"Error al iniciar actualización: {ex.Message}",
                            ToolTipIcon.Error), null);
                    // A failed launch returns before the shutdown below, so the current agent
                    // stays running.
                    return;
                }

                // Waits 1.5 seconds after the updater starts, then stops the service, hides the
                // icon and exits on the UI context.
                await Task.Delay(1500);
                _uiContext.Post(_ =>
                {
                    _agentService.Stop();
                    _trayIcon.Visible = false;
                    Application.Exit();
                }, null);
            });
        }
        else
        {
            _logger.LogError("AgentUpdater.exe NOT FOUND at {Path} — cannot auto-update", updaterPath);
            _trayIcon.ShowBalloonTip(5000, "TALLAREL Agent",
                $"AgentUpdater.exe no encontrado. Actualización manual requerida.",
                ToolTipIcon.Error);
        }
    }

    private void OnExit(object sender, EventArgs e)
    {
        // The icon is hidden before Application.Exit, so it does not linger in the tray after the
        // process ends.
        _launcherForm.Close();
        _agentService.Stop();
        _trayIcon.Visible = false;
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the checker, the icon and the service are disposed here; the forms are not.
            _updateChecker.Dispose();
            _trayIcon.Dispose();
            _agentService.Dispose();
        }
        base.Dispose(disposing);
    }
}
