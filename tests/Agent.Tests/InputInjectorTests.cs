using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Net;
using Xunit;

namespace Agent.Tests;

// The Windows API stand-in (libwin32stub.so) writes the input it gets to standard error, which these
// tests read back. Runs under xvfb-run: the screen is the X display.
public class InputInjectorTests
{
    private static readonly GameWindowInfo Window = new((nint)0x1234, new Rectangle(100, 50, 800, 600));

    [Fact]
    public async Task A7_ClickOnTheDataChannel_LandsAtItsFractionOfTheScreen()
    {
        var toApp = new BlockingCollection<JsonElement>();
        // LAN mode keeps host candidates, except those on 127.0.0.1, so the agent binds another loopback address.
        await using var session = new StreamSession(new AgentConfiguration { LocalIpAddress = "127.0.0.3" },
            NullLoggerFactory.Instance, json => { toApp.Add(JsonDocument.Parse(json).RootElement); return Task.CompletedTask; });
        using var app = new RTCPeerConnection(new RTCConfiguration());
        var channel = await app.createDataChannel("input");
        var offer = app.createOffer(null);
        await app.setLocalDescription(offer);
        // No game window here: the agent waits 15 s for one, then takes the whole screen.
        var answering = session.HandleOfferAsync(offer.sdp, lanMode: true);
        while (app.connectionState != RTCPeerConnectionState.connected)
        {
            Assert.True(toApp.TryTake(out var msg, 30000), "the agent sent no answer or candidate");
            if (msg.TryGetProperty("type", out var type) && type.GetString() == "answer")
                app.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = msg.GetProperty("sdp").GetProperty("sdp").GetString() });
            else if (msg.TryGetProperty("t", out var t) && t.GetString() == "ice")
                app.addIceCandidate(new RTCIceCandidateInit { candidate = msg.GetProperty("candidate").GetProperty("candidate").GetString() });
        }
        await answering;

        var lines = await StderrOf(async () => channel.send("{\"t\":\"mc\",\"nx\":0.25,\"ny\":1.5,\"b\":1,\"d\":1}"), 1);

        var screen = Screen.PrimaryScreen.Bounds;
        Assert.Equal($"win32: SendInput mouse at ({screen.Width / 4},{screen.Height - 1}) move left down", lines[0]);
    }

    [Fact]
    public async Task A7_HoldClickAndTypedCharacters_OnTheChannelOfTheAgentsOffer_ReachTheScreen()
    {
        var toApp = new BlockingCollection<JsonElement>();
        await using var session = new StreamSession(new AgentConfiguration { LocalIpAddress = "127.0.0.3" },
            NullLoggerFactory.Instance, json => { toApp.Add(JsonDocument.Parse(json).RootElement); return Task.CompletedTask; });
        using var app = new RTCPeerConnection(new RTCConfiguration());
        var agentsChannel = new BlockingCollection<RTCDataChannel>();
        app.ondatachannel += agentsChannel.Add;
        var offering = session.CreateAndSendOfferAsync(lanMode: true);
        JsonElement offer;
        do Assert.True(toApp.TryTake(out offer, 30000), "the agent sent no offer");
        while (!offer.TryGetProperty("type", out var type) || type.GetString() != "offer");
        app.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.GetProperty("sdp").GetProperty("sdp").GetString() });
        var answer = app.createAnswer(null);
        await app.setLocalDescription(answer);
        await session.HandleAnswerAsync(answer.sdp);
        await offering;
        Assert.True(agentsChannel.TryTake(out var channel, 10000), "the agent's channel did not open");

        var held = await StderrOf(async () => channel.send("{\"t\":\"mch\",\"nx\":0.5,\"ny\":0.5,\"b\":2}"), 4);
        var typed = await StderrOf(async () => channel.send("{\"t\":\"tc\",\"txt\":\"ok\"}"), 4);

        var screen = Screen.PrimaryScreen.Bounds;
        Assert.Equal($"win32: SetCursorPos ({screen.Width / 2},{screen.Height / 2})", held[0]);
        Assert.EndsWith("right down", held[1]);
        Assert.EndsWith("right up", held[3]);
        Assert.Equal(new[] { "win32: SendInput unicode U+006F 'o' down", "win32: SendInput unicode U+006F 'o' up",
            "win32: SendInput unicode U+006B 'k' down", "win32: SendInput unicode U+006B 'k' up" }, typed);
    }

    [Fact]
    public async Task Click_MapsIntoTheClientArea_KeepsToItsLastPixel_AndPressesEachButtonOfTheMask()
    {
        var injector = new InputInjector(NullLogger<InputInjector>.Instance, new AgentConfiguration(), Window);

        var lines = await StderrOf(() => injector.SendMouseClickAsync(1f, 0.5f, 3, 1), 2);

        Assert.Equal(new[] { "win32: SendInput mouse at (899,350) move left down", "win32: SendInput mouse at (899,350) move right down" }, lines);
    }

    [Fact]
    public async Task ForceSendInput_PostsToTheGameWindow_InClientCoordinates()
    {
        var injector = new InputInjector(NullLogger<InputInjector>.Instance, new AgentConfiguration { ForceSendInput = true }, Window);

        var lines = await StderrOf(async () =>
        {
            await injector.SendPhysicalMouseClickDirectAsync(0.5f, 0.25f, 2, 0);
            injector.SendKeyEvent("Return", 1);
            await injector.SendTextAsync("é");
        }, 4);

        Assert.Equal(new[]
        {
            "win32: SetCursorPos (500,200)",
            "win32: PostMessage hwnd=0x1234 WM_RBUTTONUP client (400,150) buttons=0x0",
            "win32: PostMessage hwnd=0x1234 WM_KEYDOWN vk=0x0D RETURN",
            "win32: PostMessage hwnd=0x1234 WM_CHAR U+00E9 'é'",
        }, lines);
    }

    [Fact]
    public async Task KeyNames_MapToVirtualKeys_UnknownOnesAreDropped_TextIsTypedAsUnicode()
    {
        var injector = new InputInjector(NullLogger<InputInjector>.Instance, new AgentConfiguration(), null);

        var lines = await StderrOf(async () =>
        {
            injector.SendKeyEvent("w", 1);
            injector.SendKeyEvent("NoSuchKey", 1);
            injector.SendKeyEvent("Space", 0);
            injector.SendKeyEvent("F5", 1);
            await injector.SendCharByCharAsync("hi");
        }, 7);

        Assert.Equal(new[]
        {
            "win32: SendInput key vk=0x57 W down",
            "win32: SendInput key vk=0x20 SPACE up",
            "win32: SendInput key vk=0x74 F5 down",
            "win32: SendInput unicode U+0068 'h' down",
            "win32: SendInput unicode U+0068 'h' up",
            "win32: SendInput unicode U+0069 'i' down",
            "win32: SendInput unicode U+0069 'i' up",
        }, lines);
    }

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int fd2);
    [DllImport("libc")] private static extern int close(int fd);

    /// <summary>Runs the action with file descriptor 2 sent to a file, until the stand-in wrote that many lines.</summary>
    private static async Task<string[]> StderrOf(Func<Task> action, int count)
    {
        var path = Path.GetTempFileName();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        var saved = dup(2);
        dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
        try
        {
            await action();
            string[] lines;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while ((lines = Lines()).Length < count && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            return lines;
        }
        finally
        {
            dup2(saved, 2);
            close(saved);
            File.Delete(path);
        }

        string[] Lines()
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd().Split('\n').Where(l => l.StartsWith("win32: ")).ToArray();
        }
    }
}
