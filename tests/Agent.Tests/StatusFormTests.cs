using Serilog;
using Xunit;

namespace Agent.Tests;

[Collection("AppData")]
public class StatusFormTests
{
    [Fact]
    public void LogWindow_ShowsLinesLoggedBeforeItOpened_AndThoseThatFollow()
    {
        using var log = new LoggerConfiguration().WriteTo.Sink(new StatusFormSink()).CreateLogger();
        // This is logged before the form exists, so the sink must keep earlier lines for it.
        log.ForContext("SourceContext", "Agent.Test").Information("before {N}", 1);

        using var form = new StatusForm();
        form.Show();
        // This is logged from a pool thread. The loop below pumps messages until it shows, for at
        // most 10 s.
        Task.Run(() => log.ForContext("SourceContext", "Agent.Test").Warning("after {N}", 2)).Wait();

        var box = form.Controls.OfType<TextBox>().Single();
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!box.Text.Contains("after 2") && DateTime.UtcNow < until)
            Application.DoEvents();
        Assert.Contains("[INF] Agent.Test: before 1", box.Text);
        Assert.Contains("[WRN] Agent.Test: after 2", box.Text);
    }
}
