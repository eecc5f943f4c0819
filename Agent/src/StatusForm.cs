namespace Agent;

/// <summary>
/// The "Log Registry" window. The log lines live in a static buffer filled by StatusFormSink
/// from the start, so a window opened later shows what was logged before it; lines that follow
/// are added on the window's UI thread.
/// </summary>
public class StatusForm : Form
{
    // The buffer lives as long as the process, so it keeps only the latest lines.
    private const int MaxBufferedLines = 5000;
    private static readonly object _sync = new();
    private static readonly Queue<string> _lines = new();
    private static event Action<string>? LineAdded;

    private readonly TextBox _logBox;

    public StatusForm()
    {
        Text = "TALLAREL Agent — Log Registry";
        Size = new Size(900, 520);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 20, 38);

        using var iconStream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Agent.assets.icon.ico");
        if (iconStream != null)
            Icon = new Icon(iconStream);

        _logBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            MaxLength = int.MaxValue,
            BackColor = Color.FromArgb(32, 32, 55),
            ForeColor = Color.White,
            Font = new Font("Consolas", 9f),
        };
        Controls.Add(_logBox);
    }

    /// <summary>Called by StatusFormSink from any thread.</summary>
    internal static void Append(string line)
    {
        lock (_sync)
        {
            _lines.Enqueue(line);
            if (_lines.Count > MaxBufferedLines)
                _lines.Dequeue();
            LineAdded?.Invoke(line);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The snapshot and the subscription share the lock, so no line is lost or shown twice.
        lock (_sync)
        {
            _logBox.Text = string.Concat(_lines);
            LineAdded += OnLineAdded;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        lock (_sync)
            LineAdded -= OnLineAdded;
        base.OnHandleDestroyed(e);
    }

    private void OnLineAdded(string line) => BeginInvoke(new Action(() => _logBox.AppendText(line)));
}
