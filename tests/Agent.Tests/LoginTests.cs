using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

// Sign-in runs against the portal stand-in's login API (at AuthService's fixed address), which
// build-and-test.sh starts with the account tester@example.com / secret.
[Collection("AppData")]
public class LoginTests
{
    [Fact]
    public void LoginForm_SignsInThroughTheLoginApi_AndStoresTheToken()
    {
        var saved = SecureStorage.LoadToken();
        try
        {
            SecureStorage.ClearToken();
            using var form = ShowLoginForm(new AgentService(new AgentConfiguration(), NullLoggerFactory.Instance));
            Fill(form.Controls.OfType<TextBox>().ToArray(), "tester@example.com", "secret");
            ((Button)form.AcceptButton).PerformClick();

            Pump(() => form.DialogResult == DialogResult.OK);
            Assert.True(SecureStorage.TryGetToken(out _));
        }
        finally
        {
            if (saved != null) SecureStorage.SaveToken(saved); else SecureStorage.ClearToken();
        }
    }

    [Fact]
    public void LoginForm_RefusedLogin_ShowsItsMessage_AndStaysUsable()
    {
        // The service is only reached after a successful login.
        using var form = ShowLoginForm(null!);
        Fill(form.Controls.OfType<TextBox>().ToArray(), "tester@example.com", "wrong");
        var login = (Button)form.AcceptButton;
        login.PerformClick();

        Pump(() => HasMessage(form, "Credenciales incorrectas o sin conexión."));
        Assert.True(login.Enabled);
        Assert.Equal(DialogResult.None, form.DialogResult);
    }

    [Fact]
    public void LoginForm_RefusesFieldsStillShowingTheirPlaceholders()
    {
        using var form = ShowLoginForm(null!);
        ((Button)form.AcceptButton).PerformClick();
        Assert.True(HasMessage(form, "Ingresa tu email y contraseña."));
    }

    [Theory]
    [InlineData("", "", "Complete all fields.")]
    [InlineData("tester@example", "secret", "Enter a valid EMAIL (no game account)")]
    public void LoginWindow_RefusesEmptyFieldsAndBadEmails(string email, string password, string message)
    {
        using var window = new LoginWindow(NullLogger<LoginWindow>.Instance);
        window.Show();
        var boxes = window.Controls.OfType<ModernTextBox>().ToArray();
        boxes[0].Focus();
        boxes[0].Text = email;
        boxes[1].Focus();
        boxes[1].Text = password;
        var login = window.Controls.OfType<Button>().Single(b => b.Text == "Log in");
        login.PerformClick();

        Assert.True(HasMessage(window, message));
        Assert.Equal("Log in", login.Text); // no request was started
    }

    private static LoginForm ShowLoginForm(AgentService service)
    {
        var form = new LoginForm(service);
        form.Show();
        return form;
    }

    // Focusing a box first clears its placeholder, as a click into it does.
    private static void Fill(TextBox[] boxes, string email, string password)
    {
        boxes[0].Focus();
        boxes[0].Text = email;
        boxes[1].Focus();
        boxes[1].Text = password;
    }

    private static bool HasMessage(Form form, string message) =>
        form.Controls.OfType<Label>().Any(l => l.Visible && l.Text == message);

    // The login answer comes back through BeginInvoke, so this thread's messages are pumped.
    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
            Application.DoEvents();
        Assert.True(done());
    }
}
