// Stands in for the game client (game/main.exe): a window titled as the game, with the player's
// fields in its title, opened at the resolution and window mode found in settings.ini beside it.
namespace Game;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new GameForm());
    }
}

sealed class GameForm : Form
{
    private readonly string _name = Environment.UserName;
    private int _level = 1;

    public GameForm()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.ini");
        var settings = File.Exists(settingsPath)
            ? File.ReadAllLines(settingsPath).Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1])
            : new Dictionary<string, string>();
        settings.TryGetValue("Resolution", out var resolution);
        settings.TryGetValue("WindowMode", out var windowMode);

        var size = (resolution ?? "").Split('x');
        ClientSize = size.Length == 2 && int.TryParse(size[0], out var w) && int.TryParse(size[1], out var h)
            ? new Size(w, h) : new Size(1024, 768);
        StartPosition = FormStartPosition.CenterScreen;

        var info = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(FontFamily.GenericSansSerif, 14),
            Text = $"Resolución: {resolution ?? "(sin guardar)"} — ventana {ClientSize.Width}x{ClientSize.Height}\n" +
                   $"Modo de ventana: {windowMode ?? "(sin guardar)"}\n{settingsPath}",
        };
        // Levelling up changes the title, as the game does, for the agent's player_info.
        var levelUp = new Button { Text = "Subir nivel", Dock = DockStyle.Bottom, Height = 40 };
        levelUp.Click += (_, _) => { _level++; UpdateTitle(); };
        Controls.Add(info);
        Controls.Add(levelUp);
        UpdateTitle();
    }

    private void UpdateTitle() =>
        Text = $"TALLAREL - Powered by IGCN - Name: [{_name}] Level: [{_level}] Master Level: [0] Resets: [0]";
}
