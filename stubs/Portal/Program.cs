// Stand-in for the game portal's servers and for the remote app (see the README):
// - HTTPS on 127.0.0.1:443 for the fixed names the agent and the updater call (setup.sh maps them
//   here and trusts the certificate): files from --files DIR/<host>/..., and POST /api/login checked
//   against the --accounts file ("email password name" a line).
// - The signaling broker at PrivateConfig.BackendUrl: the agents' WebSocket at / and GET /ice-servers.
// - The TURN-like relay (Relay.cs), and the app's side as a console: each line typed goes to the agent
//   (lines AppPeer.cs takes as commands excepted), everything the agent sends is printed.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

string Arg(string name, string? fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback ?? throw new ArgumentException($"{name} is required");
}

var files = new PhysicalFileProvider(Path.GetFullPath(Arg("--files", null)));
var brokerPort = int.Parse(Arg("--broker-port", "8765"));
var relayPort = int.Parse(Arg("--relay-port", "3478"));
var certDir = Arg("--cert-dir", "/etc/portal");
var turnUrl = $"turn:localhost:{relayPort}";

// The name may hold spaces; the account's id is its line number.
var accounts = File.ReadAllLines(Arg("--accounts", null))
    .Select((line, i) => (Parts: line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries), Id: i + 1))
    .Where(a => a.Parts.Length == 3)
    .ToDictionary(a => a.Parts[0], a => new Account(a.Id, a.Parts[0], a.Parts[1], a.Parts[2]), StringComparer.OrdinalIgnoreCase);
// Issued tokens are kept in --out, so they outlive a restart of the portal as a real login server's do.
var outDir = Directory.CreateDirectory(Arg("--out", "portal-out")).FullName;
var tokenFile = Path.Combine(outDir, "tokens.txt");
var tokens = new ConcurrentDictionary<string, Account>((File.Exists(tokenFile) ? File.ReadAllLines(tokenFile) : [])
    .Select(line => line.Split(' ', 2)).Where(p => p.Length == 2 && accounts.ContainsKey(p[1]))
    .ToDictionary(p => p[0], p => accounts[p[1]]));
var agents = new ConcurrentDictionary<string, AgentLink>(StringComparer.OrdinalIgnoreCase);
AgentLink? current = null;
var mime = new FileExtensionContentTypeProvider();
var peer = new AppPeer(SendToAgentAsync, () => turnUrl, outDir);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// A stopped portal drops its agents at once, so they see the broker gone.
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, brokerPort);
});
var app = builder.Build();
app.UseWebSockets();
app.Run(ctx => ctx.Connection.LocalPort == brokerPort ? BrokerAsync(ctx) : SiteAsync(ctx));

_ = Relay.RunAsync(new IPEndPoint(IPAddress.Loopback, relayPort), app.Lifetime.ApplicationStopping)
    .ContinueWith(t => Console.WriteLine($"relay failed: {t.Exception!.GetBaseException().Message}"), TaskContinuationOptions.OnlyOnFaulted);

// A closed stdin (CI, background runs) ends only the console; the servers keep running.
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
            continue;
        try
        {
            if (!await peer.OnCommandAsync(line))
                await SendToAgentAsync(line);
        }
        catch (Exception ex) { Console.WriteLine($"error: {ex.Message}"); }
    }
});

Console.WriteLine($"portal: https 127.0.0.1:443, broker ws://127.0.0.1:{brokerPort}, relay {turnUrl}, {accounts.Count} account(s)");
await app.RunAsync();

async Task SendToAgentAsync(string text)
{
    if (current is not { } agent)
    {
        Console.WriteLine("(no agent connected)");
        return;
    }
    Console.WriteLine($"> {text}");
    await agent.SendAsync(text);
}

async Task SiteAsync(HttpContext ctx)
{
    var host = ctx.Request.Host.Host.ToLowerInvariant();
    if (HttpMethods.IsPost(ctx.Request.Method) && ctx.Request.Path == "/api/login")
    {
        var req = await ctx.Request.ReadFromJsonAsync<LoginRequest>();
        if (req?.Email is null || !accounts.TryGetValue(req.Email, out var acc) || acc.Password != req.Password)
        {
            Console.WriteLine($"login refused: {req?.Email}");
            ctx.Response.StatusCode = 401;
            return;
        }
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        tokens[token] = acc;
        File.AppendAllText(tokenFile, $"{token} {acc.Email}\n");
        Console.WriteLine($"login: {acc.Email} ({req.DeviceName})");
        await ctx.Response.WriteAsJsonAsync(new { token, user = new { id = acc.Id, name = acc.Name, email = acc.Email } });
        return;
    }
    var file = files.GetFileInfo(host + ctx.Request.Path);
    var found = HttpMethods.IsGet(ctx.Request.Method) && file.Exists && !file.IsDirectory;
    Console.WriteLine($"https {ctx.Request.Method} {host}{ctx.Request.Path} {(found ? 200 : 404)}");
    if (!found)
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    ctx.Response.ContentType = mime.TryGetContentType(file.Name, out var type) ? type : "application/octet-stream";
    ctx.Response.ContentLength = file.Length;
    await ctx.Response.SendFileAsync(file);
}

async Task BrokerAsync(HttpContext ctx)
{
    if (ctx.Request.Path == "/ice-servers")
    {
        var bearer = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        if (!tokens.TryGetValue(bearer, out var acc))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        await ctx.Response.WriteAsJsonAsync(new[] { new { urls = turnUrl, username = acc.Email, credential = bearer } });
        return;
    }
    if (ctx.Request.Path != "/" || !ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 404;
        return;
    }

    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var agent = new AgentLink(ws);
    var authJson = await agent.ReceiveAsync();
    Console.WriteLine($"< {authJson}");
    var auth = authJson is null ? null : JsonSerializer.Deserialize<AuthMessage>(authJson, JsonSerializerOptions.Web);
    if (auth?.Type != "auth" || auth.Token is null || !tokens.TryGetValue(auth.Token, out var account))
    {
        Console.WriteLine("agent refused: no auth with a token the login issued");
        await agent.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized");
        return;
    }
    Console.WriteLine($"agent authenticated: account {account.Email}, role {auth.Role}, agentId {auth.AgentId}, " +
        $"agentName {auth.AgentName}, agentSecret {(string.IsNullOrEmpty(auth.AgentSecret) ? "(none)" : "(set)")}");

    // One agent an account: the newest stays, the one before is told and closed.
    if (agents.TryGetValue(account.Email, out var old))
    {
        Console.WriteLine($"kicking the previous agent of {account.Email}");
        await old.SendAsync("""{"type":"kicked"}""");
        await old.CloseAsync(WebSocketCloseStatus.NormalClosure, "kicked");
    }
    agents[account.Email] = agent;
    current = agent;

    while (await agent.ReceiveAsync() is { } json)
    {
        Console.WriteLine($"< {json}");
        try { await peer.OnAgentMessageAsync(json); }
        catch (Exception ex) { Console.WriteLine($"app peer error: {ex.Message}"); }
    }
    agents.TryRemove(new KeyValuePair<string, AgentLink>(account.Email, agent));
    if (current == agent)
        current = agents.Values.FirstOrDefault();
    Console.WriteLine($"agent of {account.Email} disconnected");
}

record Account(int Id, string Email, string Password, string Name);

record LoginRequest(string? Email, string? Password, [property: JsonPropertyName("device_name")] string? DeviceName);

record AuthMessage(string? Type, string? Token, string? Role, string? AgentSecret, string? AgentId, string? AgentName);

/// <summary>One agent's WebSocket; sends are serialized because the console, the app peer and kicks share it.</summary>
sealed class AgentLink(WebSocket ws)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public async Task SendAsync(string text)
    {
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }

    public async Task CloseAsync(WebSocketCloseStatus status, string reason)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(status, reason, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }

    /// <summary>The next text message, or null once the socket is closed or broken.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await CloseAsync(WebSocketCloseStatus.NormalClosure, "");
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return Encoding.UTF8.GetString(message.ToArray());
            }
        }
        catch (WebSocketException) { return null; }
    }
}
