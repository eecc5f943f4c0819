using System.IO;
using System.Text.Json;

namespace Agent;

/// <summary>
/// The panel's settings, kept as JSON beside the token in the TALLARELAgent application-data
/// folder.
/// </summary>
public class AgentPanelSettings
{
    private static readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TALLARELAgent", "panel-settings.json");

    /// <summary>Empty while none is set; the lock screen is refused then.</summary>
    public string BlockScreenPassword { get; set; } = "";

    public static AgentPanelSettings Load() => File.Exists(_filePath)
        ? JsonSerializer.Deserialize<AgentPanelSettings>(File.ReadAllText(_filePath)) ?? new AgentPanelSettings()
        : new AgentPanelSettings();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(this));
    }
}
