using Xunit;

namespace Agent.Tests;

public class AgentPanelTests
{
    private static AgentPanel Panel(List<string> balloons) => new(
        (_, msg) => balloons.Add(msg), () => { }, () => { }, () => { }, () => "",
        subscribe => subscribe(AgentConnectionState.Connecting, 3), () => "agent", _ => { });

    [Fact]
    public void DueEventNotifiesOnce_UntilItsNextOccurrenceStarts()
    {
        var balloons = new List<string>();
        using var panel = Panel(balloons);
        var ev = panel.GameEvents[0];

        ev.NextTime = DateTime.Now.TimeOfDay + TimeSpan.FromSeconds(1);
        panel.RefreshEvents();
        panel.RefreshEvents();
        Assert.Equal(new[] { $"{ev.Name} comienza ahora" }, balloons);
        Assert.StartsWith("00:00:0", ev.CountdownLabel.Text);

        ev.NextTime = DateTime.Now.TimeOfDay - TimeSpan.FromSeconds(5);
        panel.RefreshEvents();
        Assert.False(ev.Notified);
        Assert.StartsWith("23:59:5", ev.CountdownLabel.Text);
    }

    [Fact]
    public void MutedEventIsNotNotified()
    {
        var balloons = new List<string>();
        using var panel = Panel(balloons);
        panel.Show();
        var ev = panel.GameEvents[0];

        ev.SpeakerButton.PerformClick();
        ev.NextTime = DateTime.Now.TimeOfDay + TimeSpan.FromSeconds(1);
        panel.RefreshEvents();

        Assert.False(ev.NotificationEnabled);
        Assert.Empty(balloons);
    }
}
