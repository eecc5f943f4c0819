using System.Drawing.Drawing2D;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// The launcher window: Play (game update, then launch) and Update Client (agent self-update check).
/// </summary>
public sealed class LauncherForm : Form
{
    /// <summary>The latest launcher built; AgentService forwards its progress to the app.</summary>
    public static LauncherForm? Current { get; private set; }

    public event Action<string>? OnUpdateProgressChanged;

    private readonly ProcessManager _processManager;
    private readonly GameUpdater _gameUpdater;
    private readonly AgentConfiguration _config;
    private readonly string _configPath;
    private readonly ILogger<LauncherForm> _logger;
    private readonly Button _playBtn;
    private readonly ProgressBar _progress;
    private readonly TransparentLabel _status;
    private UpdateChecker? _updateChecker;
    private bool _playing;
    // Runs while Play waits for a sign-in: the login forms store the token without telling the launcher.
    private readonly System.Windows.Forms.Timer _tokenWatch = new() { Interval = 1000 };

    public LauncherForm(ProcessManager processManager, GameUpdater gameUpdater, AgentConfiguration config,
        string configPath, ILogger<LauncherForm> logger, string version)
    {
        _processManager = processManager;
        _gameUpdater = gameUpdater;
        _config = config;
        _configPath = configPath;
        _logger = logger;
        Current = this;

        Text = "TALLAREL Launcher";
        ClientSize = new Size(460, 260);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;

        var title = new TransparentLabel { Text = "TALLAREL", Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = AgentPanel.CAccent, Bounds = new Rectangle(30, 24, 300, 44) };
        var versionLbl = new TransparentLabel { Text = $"v{version}", Font = new Font("Segoe UI", 9f), ForeColor = AgentPanel.CSub, Bounds = new Rectangle(32, 68, 200, 20) };
        _playBtn = new Button
        {
            Text = "Play", Bounds = new Rectangle(30, 104, 400, 48), BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 14f, FontStyle.Bold)
        };
        _playBtn.FlatAppearance.BorderSize = 0;
        _playBtn.Click += async (_, _) => await PlayAsync();
        _progress = new ProgressBar { Bounds = new Rectangle(30, 164, 400, 10) };
        _status = new TransparentLabel { Font = new Font("Segoe UI", 9f), ForeColor = Color.White, Bounds = new Rectangle(30, 180, 400, 22) };
        var updateBtn = new TransparentButton { Text = "Update Client", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = AgentPanel.CSub, Bounds = new Rectangle(300, 216, 130, 30), Cursor = Cursors.Hand };
        updateBtn.MouseEnter += (_, _) => updateBtn.ForeColor = AgentPanel.CAccent;
        updateBtn.MouseLeave += (_, _) => updateBtn.ForeColor = AgentPanel.CSub;
        updateBtn.Click += async (_, _) => await CheckClientUpdateAsync();
        Controls.AddRange(new Control[] { title, versionLbl, _playBtn, _progress, _status, updateBtn });

        _tokenWatch.Tick += (_, _) =>
        {
            if (!SecureStorage.TryGetToken(out _)) return;
            _tokenWatch.Stop();
            _playBtn.Enabled = !_playing;
        };
        FormClosed += (_, _) => _tokenWatch.Dispose();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(26, 26, 46), Color.FromArgb(15, 52, 96), LinearGradientMode.ForwardDiagonal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }

    public void SetUpdateChecker(UpdateChecker updateChecker) => _updateChecker = updateChecker;

    public void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    public void DisablePlay()
    {
        _playBtn.Enabled = false;
        _tokenWatch.Start();
    }

    public async Task PlayAsync()
    {
        _playing = true;
        _playBtn.Enabled = false;
        try
        {
            // The update runs off the UI thread, since GameUpdater unzips and copies synchronously.
            if (await Task.Run(() => _gameUpdater.CheckForUpdatesAsync(_config)))
            {
                var (ok, error) = await Task.Run(() => _gameUpdater.UpdateToLatestAsync(_config, Report, onVersionApplied: async v =>
                {
                    _config.GameVersion = v;
                    await _config.SaveAsync(_configPath);
                }));
                if (!ok)
                {
                    Report($"Error al actualizar el juego: {error}", 0);
                    return;
                }
            }
            _processManager.SaveGameResolution(_config.GameResolution, windowMode: 0, forceOverwrite: false);
            // ProcessManager reports each step and the outcome of the launch.
            await _processManager.StartGameDirectAsync(msg => { Report(msg, 100); return Task.CompletedTask; });
        }
        finally
        {
            _playing = false;
            _playBtn.Enabled = !_tokenWatch.Enabled;
        }
    }

    private void Report(string message, int percent)
    {
        OnUpdateProgressChanged?.Invoke(message);
        BeginInvoke(new Action(() =>
        {
            _status.Text = message;
            _progress.Value = percent;
        }));
    }

    private async Task CheckClientUpdateAsync()
    {
        _status.Text = "Buscando actualizaciones del cliente...";
        try
        {
            // A newer version is handled by TrayApp's UpdateAvailable handler, which starts the updater.
            _status.Text = await _updateChecker!.CheckNowAsync() ? "Actualizando el cliente..." : "El cliente está actualizado.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Client update check failed");
            _status.Text = $"No se pudo comprobar: {ex.Message}";
        }
    }
}
