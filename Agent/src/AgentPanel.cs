using System.Drawing.Drawing2D;
using System.Media;
using System.Text.Json;

namespace Agent;

/// <summary>
/// The agent panel: connection state, agent name, sign in/out, LiveTool, the block-screen password
/// and the game events with their countdowns. It reaches the service only through the callbacks.
/// </summary>
public sealed class AgentPanel : Form
{
    /// <summary>
    /// Public so other windows can use the same palette. The last three colours are used only by
    /// this panel.
    /// </summary>
    public static readonly Color CTitle = Color.FromArgb(14, 14, 28);
    public static readonly Color CAccent = Color.FromArgb(201, 162, 39);
    public static readonly Color CSub = Color.FromArgb(150, 150, 180);
    public static readonly Color CBtnHov = Color.FromArgb(55, 55, 85);
    static readonly Color CBg = Color.FromArgb(20, 20, 38);
    static readonly Color CPanel = Color.FromArgb(32, 32, 55);
    static readonly Color CMuted = Color.FromArgb(90, 90, 115);

    // Ticks come about a second apart, so each occurrence falls inside this window on one tick.
    static readonly TimeSpan DueWindow = TimeSpan.FromSeconds(1.5);

    private readonly Action<string, string> _notify;
    private readonly Action _onEventNotified;
    private readonly Func<string> _getAgentName;
    private readonly Action<string> _rename;
    private readonly TransparentLabel _stateLabel;
    private readonly TransparentLabel _nameLabel;
    private readonly TextBox _nameBox;
    private readonly System.Windows.Forms.Timer _timer;
    public List<GameEvent> GameEvents { get; }

    /// <summary>
    /// The panel holds no reference to the service. It reads the name through getAgentName and the
    /// token through getToken when LiveTool is clicked. Connection changes arrive through the
    /// handler it passes to subscribeConnState.
    /// </summary>
    public AgentPanel(Action<string, string> notify, Action onEventNotified, Action showLogin, Action logout,
        Func<string> getToken, Action<Action<AgentConnectionState, int>> subscribeConnState,
        Func<string> getAgentName, Action<string> rename)
    {
        _notify = notify;
        _onEventNotified = onEventNotified;
        _getAgentName = getAgentName;
        _rename = rename;

        Text = "TALLAREL Agent";
        ClientSize = new Size(360, 428);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = CBg;
        DoubleBuffered = true;
        StartPosition = FormStartPosition.Manual;
        // Width and Height include the border and caption, so ClientSize must be set before this.
        // The window sits 10 px in from the bottom-right corner of the primary screen's working
        // area, which leaves out the taskbar.
        var wa = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(wa.Right - Width - 10, wa.Bottom - Height - 10);

        var small = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _nameLabel = new TransparentLabel { Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White, Bounds = new Rectangle(12, 26, 300, 28) };
        // The box lies over the label at almost the same bounds. It stays hidden until the pencil
        // button is clicked.
        _nameBox = new TextBox { Bounds = new Rectangle(12, 28, 300, 26), BackColor = CPanel, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), Visible = false };
        // Enter commits the new name. Escape hides the box and keeps the old name.
        _nameBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) CommitRename();
            else if (e.KeyCode == Keys.Escape) _nameBox.Visible = false;
        };
        var renameBtn = new TransparentButton { Text = "✎", Font = new Font("Segoe UI Symbol", 11f), ForeColor = CSub, Bounds = new Rectangle(320, 26, 28, 28), Cursor = Cursors.Hand };
        renameBtn.Click += (_, _) => StartRename();
        _stateLabel = new TransparentLabel { Font = small, Bounds = new Rectangle(12, 56, 336, 18) };
        // Reads _getAgentName, so this must stay after the fields are assigned.
        ShowName();

        var loginBtn = MakeButton("Iniciar sesión", new Rectangle(12, 90, 108, 30));
        loginBtn.Click += (_, _) => showLogin();
        var logoutBtn = MakeButton("Cerrar sesión", new Rectangle(126, 90, 108, 30));
        logoutBtn.Click += (_, _) => logout();
        var liveToolBtn = MakeButton("LiveTool", new Rectangle(240, 90, 108, 30));
        liveToolBtn.ForeColor = CAccent;
        // Each click opens a new window. The token is read at that moment, so a sign-in after the
        // panel opened is picked up.
        liveToolBtn.Click += (_, _) => new LiveToolWindow(getToken()).Show();

        var pwdLabel = new TransparentLabel { Text = "Settings · contraseña de bloqueo de pantalla", Font = small, ForeColor = CSub, Bounds = new Rectangle(12, 132, 336, 18) };
        // The stored password is read once, here. Later changes to the file do not show in the
        // box.
        var pwdBox = new TextBox { Bounds = new Rectangle(12, 152, 250, 26), BackColor = CPanel, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), PasswordChar = '●', Text = AgentPanelSettings.Load().BlockScreenPassword };
        var saveBtn = MakeButton("Guardar", new Rectangle(268, 151, 80, 28));
        saveBtn.Click += (_, _) =>
        {
            // The file is loaded again instead of reusing the copy above, so only the password
            // changes in what is saved.
            var settings = AgentPanelSettings.Load();
            settings.BlockScreenPassword = pwdBox.Text;
            settings.Save();
            saveBtn.Text = "Guardado";
        };
        // Any edit puts the label back to "Guardar", so "Guardado" shows only while the box holds
        // what was last saved.
        pwdBox.TextChanged += (_, _) => saveBtn.Text = "Guardar";

        var eventsLabel = new TransparentLabel { Text = "Eventos del juego", Font = small, ForeColor = CSub, Bounds = new Rectangle(12, 194, 336, 18) };
        var eventsList = new Panel { Bounds = new Rectangle(12, 214, 336, 202), BackColor = CPanel, AutoScroll = true };
        // Read from the application folder at start. A missing or malformed file throws here and
        // the panel is not built. Rows are 30 px apart, so the fourth event (index 3) starts at
        // 90.
        GameEvents = JsonSerializer.Deserialize<List<GameEvent>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "game-events.json")))!;
        for (var i = 0; i < GameEvents.Count; i++)
            eventsList.Controls.AddRange(BuildEventRow(GameEvents[i], i * 30));

        // Controls earlier in the collection are drawn on top. The name box is listed before the
        // label, so it covers the label when shown.
        Controls.AddRange(new Control[] { _nameBox, _nameLabel, renameBtn, _stateLabel, loginBtn, logoutBtn, liveToolBtn, pwdLabel, pwdBox, saveBtn, eventsLabel, eventsList });

        // A Windows Forms timer ticks on the UI thread, so RefreshEvents can set labels without
        // marshalling.
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => RefreshEvents();
        _timer.Start();
        // A closed panel stops its clock, so a reopened panel does not notify twice.
        FormClosed += (_, _) => _timer.Dispose();
        // One refresh before the first tick fills the countdowns when the panel first appears.
        RefreshEvents();
        // Subscribed last because the handler writes to _stateLabel, which must exist by then.
        subscribeConnState(OnConnectionState);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(CBg);
        // The 80 px header band sits behind the name and state rows. The buttons start below it,
        // at 90.
        var header = new Rectangle(0, 0, ClientSize.Width, 80);
        using var brush = new LinearGradientBrush(header, CTitle, Color.FromArgb(15, 52, 96), LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, header);
    }

    // Rows end at 314, so a vertical scroll bar (longer lists) fits beside them.
    private Control[] BuildEventRow(GameEvent ev, int top)
    {
        // Name 6–182, countdown 184–280, speaker 284–314. Long names are cut with an ellipsis, not
        // wrapped.
        var name = new Label { Text = ev.Name, ForeColor = Color.White, Font = new Font("Segoe UI", 9f), Bounds = new Rectangle(6, top + 5, 176, 20), AutoEllipsis = true };
        // Kept on the event so RefreshEvents can update the countdown text on each tick.
        ev.CountdownLabel = new Label { ForeColor = CAccent, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Bounds = new Rectangle(184, top + 5, 96, 20), TextAlign = ContentAlignment.MiddleRight };
        // A note rather than a speaker emoji, which fonts without emoji (Linux) cannot draw; dimmed when muted.
        var speaker = MakeButton("♪", new Rectangle(284, top + 2, 30, 26));
        speaker.Font = new Font("Segoe UI Symbol", 11f, FontStyle.Bold);
        speaker.ForeColor = ev.NotificationEnabled ? CAccent : CMuted;
        speaker.Click += (_, _) =>
        {
            ev.NotificationEnabled = !ev.NotificationEnabled;
            speaker.ForeColor = ev.NotificationEnabled ? CAccent : CMuted;
        };
        ev.SpeakerButton = speaker;
        return new Control[] { name, ev.CountdownLabel, speaker };
    }

    private static Button MakeButton(string text, Rectangle bounds)
    {
        var btn = new Button
        {
            Text = text, Bounds = bounds, BackColor = CPanel, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9f), TabStop = false
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = CBtnHov;
        return btn;
    }

    /// <summary>
    /// Worked example with the 1.5 s window: at 1.2 s left the event notifies once and sets
    /// Notified. At 0.2 s on the next tick nothing more happens. When the countdown jumps back
    /// above 1.5 s the flag clears for the next occurrence. A remaining time of zero or less never
    /// notifies.
    /// </summary>
    public void RefreshEvents()
    {
        foreach (var ev in GameEvents)
        {
            ev.CountdownLabel.Text = ev.GetCountdownString();
            var remaining = ev.GetRemaining();
            // A countdown back above the window means the next occurrence has started.
            if (remaining > DueWindow)
                ev.Notified = false;
            else if (remaining > TimeSpan.Zero && ev.NotificationEnabled && !ev.Notified)
            {
                ev.Notified = true;
                _notify("TALLAREL Agent", $"{ev.Name} comienza ahora");
                _onEventNotified();
                SystemSounds.Exclamation.Play();
            }
        }
    }

    // Raised from the service's threads, and once from TrayApp before the window exists.
    private void OnConnectionState(AgentConnectionState state, int retryIn)
    {
        // Checked first because the service may still raise events after the panel is closed.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // BeginInvoke rather than Invoke, so the service thread does not wait for the UI.
            BeginInvoke(new Action(() => OnConnectionState(state, retryIn)));
            return;
        }
        (_stateLabel.Text, _stateLabel.ForeColor) = state switch
        {
            AgentConnectionState.Connected => ("● Conectado", Color.FromArgb(80, 200, 120)),
            AgentConnectionState.WaitingForLogin => ("● Esperando inicio de sesión", CAccent),
            AgentConnectionState.Connecting when retryIn > 0 => ($"● Reintentando en {retryIn} s", CSub),
            AgentConnectionState.Connecting => ("● Conectando...", CSub),
            _ => ("● Desconectado", Color.FromArgb(220, 80, 80)),
        };
    }

    private void ShowName()
    {
        var name = _getAgentName();
        // The same fallback the service uses for its own name when none is configured.
        _nameLabel.Text = string.IsNullOrEmpty(name) ? Environment.MachineName : name;
    }

    private void StartRename()
    {
        // Prefilled with the name shown, which may be the machine name.
        _nameBox.Text = _nameLabel.Text;
        _nameBox.Visible = true;
        _nameBox.BringToFront();
        _nameBox.Focus();
    }

    private void CommitRename()
    {
        // The box is hidden even when nothing is renamed. An empty or unchanged name is ignored.
        _nameBox.Visible = false;
        var name = _nameBox.Text.Trim();
        if (name.Length == 0 || name == _nameLabel.Text) return;
        _rename(name);
        // The label is reloaded from _getAgentName rather than set to the typed text, so it shows
        // what the rename callback stored.
        ShowName();
    }
}
