using Xunit;

namespace Agent.Tests;

[Collection("AppData")]
public class AgentPanelSettingsTests
{
    [Fact]
    public void BlockScreenPassword_IsKeptAcrossLoads()
    {
        var saved = AgentPanelSettings.Load();
        try
        {
            new AgentPanelSettings { BlockScreenPassword = "p@ss 1" }.Save();
            Assert.Equal("p@ss 1", AgentPanelSettings.Load().BlockScreenPassword);
        }
        finally
        {
            saved.Save();
        }
    }
}
