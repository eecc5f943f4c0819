/*
 * Gives the agent an identifier that stays the same across runs by keeping it in agent-id.json
 * beside the executable. A stored agentId that cannot be read, parsed or is empty is replaced with
 * a new GUID, which overwrites the file.
 */
using System.IO;

namespace Agent;

public static class AgentIdentity
{
    private static readonly string _filePath = Path.Combine(AppContext.BaseDirectory, "agent-id.json");

    public static string GetOrCreate()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                var json = File.ReadAllText(_filePath);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("agentId", out var idEl))
                {
                    var id = idEl.GetString();
                    if (!string.IsNullOrEmpty(id))
                    {
                        return id;
                    }
                }
            }
            catch { }
        }

        var newId = Guid.NewGuid().ToString();
        File.WriteAllText(_filePath, System.Text.Json.JsonSerializer.Serialize(new { agentId = newId }));
        return newId;
    }
}
