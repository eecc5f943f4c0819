using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

// TrayApp built as Program builds it, its tray menu clicked. With a token stored, the agent keeps
// retrying the test broker address (nothing listens there), counting down every second.
[Collection("AppData")]
public class TrayAppTests
{
    // Everything is built on the test's own thread, where its windows and timers live. Under Mono a
    // message loop there could not be ended (Application.Exit posts its quit to the first UI thread,
    // maybe another test's), so the loop's first idle is raised by hand. Mono's synchronization
    // context also posts to that first thread, so TrayApp gets one that runs its posts on the
    // caller's thread, and the agent's loop runs on the pool.
    private static void WithTray(Action<LauncherForm, AgentService> test)
    {
        var savedToken = SecureStorage.LoadToken();
        SecureStorage.SaveToken("tok-tray");
        Application.DoEvents(); // drops a quit an earlier Exit left here, which would end the login dialog
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        var config = new AgentConfiguration();
        var configPath = Path.GetTempFileName();
        var processManager = new ProcessManager(config, NullLogger<ProcessManager>.Instance);
        var gameUpdater = new GameUpdater(Path.GetTempPath(), "http://localhost", NullLogger<GameUpdater>.Instance);
        var agent = new AgentService(config, NullLoggerFactory.Instance, gameUpdater);
        var launcher = new LauncherForm(processManager, gameUpdater, config, configPath, NullLogger<LauncherForm>.Instance, "2.1");
        var tray = new TrayApp(agent, launcher, config, configPath, processManager, gameUpdater, NullLoggerFactory.Instance);
        Application.RaiseIdle(EventArgs.Empty); // opens the launcher and the panel
        try
        {
            test(launcher, agent);
        }
        finally
        {
            tray.Dispose();
            launcher.Dispose();
            foreach (var panel in Application.OpenForms.OfType<AgentPanel>().ToArray()) panel.Dispose();
            ToolStripManager.FindToolStrip("").Dispose(); // so the next test finds its own menu
            SynchronizationContext.SetSynchronizationContext(null);
            WindowsFormsSynchronizationContext.AutoInstall = true;
            if (savedToken != null) SecureStorage.SaveToken(savedToken); else SecureStorage.ClearToken();
        }
    }

    // The tray menu is the agent's only ToolStrip, and it has no name.
    private static void Click(string item) =>
        ToolStripManager.FindToolStrip("").Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

    [Fact]
    public void LogOut_ClearsTheToken_DisablesPlay_OpensTheLoginForm_AndTheAgentWaitsForLogin() => WithTray((launcher, agent) =>
    {
        var play = launcher.Controls.OfType<Button>().Single(b => b.Text == "Play");
        var loginOpened = false;
        using var closeLogin = new System.Windows.Forms.Timer { Interval = 200 };
        closeLogin.Tick += (_, _) =>
        {
            var login = Application.OpenForms.OfType<LoginForm>().FirstOrDefault();
            loginOpened |= login != null;
            login?.Close();
        };
        closeLogin.Start();

        Click("Log out"); // returns once the login form it shows is closed

        Assert.True(loginOpened);
        Assert.False(SecureStorage.TryGetToken(out _));
        Assert.False(play.Enabled);
        for (var i = 0; i < 100 && agent.CurrentConnectionState != AgentConnectionState.WaitingForLogin; i++)
            Thread.Sleep(100);
        Assert.Equal(AgentConnectionState.WaitingForLogin, agent.CurrentConnectionState);
    });

    [Fact]
    public void Launcher_ClosedByItsUser_ComesBackFromTheTrayMenu() => WithTray((launcher, _) =>
    {
        launcher.Close(); // as its close button does

        Click("Launcher");

        var reopened = Application.OpenForms.OfType<LauncherForm>().Single();
        Assert.NotSame(launcher, reopened);
        Assert.True(reopened.Visible);
        reopened.Dispose();
    });

    [Fact]
    public void Exit_ClosesTheLauncher_AndStopsTheAgent() => WithTray((launcher, agent) =>
    {
        DateTime? lastState = null;
        agent.ConnectionStateChanged += (_, _) => lastState = DateTime.UtcNow;
        for (var i = 0; i < 50 && lastState == null; i++) Thread.Sleep(100);

        Click("Exit");
        Thread.Sleep(1500);

        Assert.True(launcher.IsDisposed);
        Assert.True(DateTime.UtcNow - lastState > TimeSpan.FromSeconds(1.2)); // the countdown stopped
    });
}

/// <summary>Runs what TrayApp posts to its UI context on the posting thread.</summary>
internal sealed class InlineContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => d(state);
}
