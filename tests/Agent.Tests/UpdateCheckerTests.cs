using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

// Runs against the portal stand-in, which serves https://updates-cdn.example from $PORTAL_FILES/updates-cdn.example.
[Collection("AppData")]
public class UpdateCheckerTests
{
    // TrayApp as Program builds it. No AgentUpdater.exe is beside the tests, so its handler stops at
    // the lookup instead of starting one and ending this process's message loop (the run does that).
    [Fact]
    public void A10_UpdateClientFindsANewerVersion_AndTheTrayLooksForTheUpdaterBesideTheAgent()
    {
        var served = Path.Combine(Environment.GetEnvironmentVariable("PORTAL_FILES") ?? "", "updates-cdn.example");
        Directory.CreateDirectory(served);
        File.WriteAllText(Path.Combine(served, "launcher-version.txt"), "9.9.9");
        var log = new LogLines();
        var loggerFactory = LoggerFactory.Create(b => b.AddProvider(log));
        var config = new AgentConfiguration();
        var processManager = new ProcessManager(config, NullLogger<ProcessManager>.Instance);
        var gameUpdater = new GameUpdater(Path.Combine(AppContext.BaseDirectory, "game"), "https://updates-cdn.belvirel.com", NullLogger<GameUpdater>.Instance);
        // TrayApp posts its launcher work to the context it is built on (see TrayAppTests).
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        using var launcher = new LauncherForm(processManager, gameUpdater, config, Path.GetTempFileName(), NullLogger<LauncherForm>.Instance, "2.1");
        using var tray = new TrayApp(new AgentService(config, loggerFactory), launcher, config, Path.GetTempFileName(),
            processManager, gameUpdater, loggerFactory);
        string? raised = null;
        tray.UpdateChecker.UpdateAvailable += v => raised = v;
        // The message loop's first idle opens the launcher and the panel.
        Application.RaiseIdle(EventArgs.Empty);
        // Mono's Windows Forms context posts to the first UI thread the process saw, maybe another
        // test's; without one, the check resumes on the pool.
        SynchronizationContext.SetSynchronizationContext(null);
        WindowsFormsSynchronizationContext.AutoInstall = true;

        launcher.Controls.OfType<Button>().Single(b => b.Text == "Update Client").PerformClick();
        var notFound = $"Error: AgentUpdater.exe NOT FOUND at {Path.Combine(AppContext.BaseDirectory, "AgentUpdater.exe")} — cannot auto-update";
        for (var i = 0; i < 200 && !log.Lines.Contains(notFound); i++) { Application.DoEvents(); Thread.Sleep(50); }

        Assert.Equal("9.9.9", raised);
        Assert.Contains("Information: UPDATE AVAILABLE: 9.9.9", log.Lines);
        Assert.Contains(notFound, log.Lines);
        Application.OpenForms.OfType<AgentPanel>().Single().Dispose();
    }
}
