using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Agent.Tests;

[Collection("AppData")]
public class LoginTests
{
    [Fact]
    public void LoginForm_SignsInThroughTheLoginApi_AndStoresTheToken()
    {
        var saved = SecureStorage.LoadToken();
        try
        {
            using var api = new LoginApi();
            using var form = ShowLoginForm(new AgentService(new AgentConfiguration(), NullLoggerFactory.Instance));
            Fill(form.Controls.OfType<TextBox>().ToArray(), "ana@example.com", "s3cret");
            ((Button)form.AcceptButton).PerformClick();

            Pump(() => form.DialogResult == DialogResult.OK);
            Assert.Equal("tok-ana", SecureStorage.LoadToken());
        }
        finally
        {
            if (saved != null) SecureStorage.SaveToken(saved); else SecureStorage.ClearToken();
        }
    }

    [Fact]
    public void LoginForm_RefusedLogin_ShowsItsMessage_AndStaysUsable()
    {
        using var api = new LoginApi();
        // The service is only reached after a successful login.
        using var form = ShowLoginForm(null!);
        Fill(form.Controls.OfType<TextBox>().ToArray(), "ana@example.com", "wrong");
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
    [InlineData("ana@example", "s3cret", "Enter a valid EMAIL (no game account)")]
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

    /// <summary>
    /// A login API on loopback that knows one account. AuthService's URL is fixed https, so for the
    /// test its client is swapped for one whose requests go here; the original is put back after.
    /// </summary>
    private sealed class LoginApi : IDisposable
    {
        private static readonly FieldInfo ClientField =
            typeof(AuthService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Static)!;
        private readonly object _original = ClientField.GetValue(null);
        private readonly HttpListener _listener = new();

        public LoginApi()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            ClientField.SetValue(null, new HttpClient(new ToLoopback(port)));
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var known = ctx.Request.Url.AbsolutePath == "/api/login"
                    && body.Contains("\"email\":\"ana@example.com\"") && body.Contains("\"password\":\"s3cret\"");
                ctx.Response.StatusCode = known ? 200 : 401;
                var answer = Encoding.UTF8.GetBytes(known
                    ? "{\"token\":\"tok-ana\",\"user\":{\"id\":7,\"name\":\"Ana\",\"email\":\"ana@example.com\"}}"
                    : "{\"message\":\"Invalid credentials\"}");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            ClientField.SetValue(null, _original);
            _listener.Close();
        }

        private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
                return base.SendAsync(request, ct);
            }
        }
    }
}
