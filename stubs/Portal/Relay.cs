// Stand-in for the portal's TURN server: a TCP relay for the stand-in peer connections
// (stubs/SIPSorcery). Protocol, one text line each way before raw bytes:
// - a peer's control connection says "allocate"; the relay opens a relayed port on its own address and
//   answers "relay <ip> <port>" (the peer's relay candidate). The allocation lives as long as this
//   connection.
// - someone connecting to a relayed port is held; the relay tells the owner "connect <id>" on the
//   control connection.
// - the owner opens a new connection saying "bind <id>"; from then on the two connections are piped
//   both ways until either side closes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class Relay
{
    private static readonly ConcurrentDictionary<int, TcpClient> Pending = new();
    private static int _nextId;

    public static async Task RunAsync(IPEndPoint listen, CancellationToken ct)
    {
        var listener = new TcpListener(listen);
        listener.Start();
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = HandleAsync(client, listen.Address, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private static async Task HandleAsync(TcpClient client, IPAddress address, CancellationToken ct)
    {
        try
        {
            var stream = client.GetStream();
            var words = (await ReadLineAsync(stream))?.Split(' ') ?? [];
            if (words is ["allocate", ..])
                await AllocateAsync(client, address, ct);
            else if (words is ["bind", var id] && int.TryParse(id, out var n) && Pending.TryRemove(n, out var other))
                await PipeAsync(client, other);
            else
                Console.WriteLine($"relay: refused \"{string.Join(' ', words)}\"");
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException) { }
        finally { client.Dispose(); }
    }

    private static async Task AllocateAsync(TcpClient control, IPAddress address, CancellationToken ct)
    {
        var relayed = new TcpListener(address, 0);
        relayed.Start();
        var port = ((IPEndPoint)relayed.LocalEndpoint).Port;
        Console.WriteLine($"relay: allocated {address}:{port} for {control.Client.RemoteEndPoint}");
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var stream = control.GetStream();
            await WriteLineAsync(stream, $"relay {address} {port}");
            // The owner never writes again, so a finished read means the control connection closed.
            _ = stream.ReadAsync(new byte[1], done.Token).AsTask().ContinueWith(_ => done.Cancel());
            while (true)
            {
                var peer = await relayed.AcceptTcpClientAsync(done.Token);
                var id = Interlocked.Increment(ref _nextId);
                Pending[id] = peer;
                await WriteLineAsync(stream, $"connect {id}");
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            relayed.Stop();
            Console.WriteLine($"relay: released {address}:{port}");
        }
    }

    private static async Task PipeAsync(TcpClient a, TcpClient b)
    {
        Console.WriteLine($"relay: paired {a.Client.RemoteEndPoint} with {b.Client.RemoteEndPoint}");
        using (b)
        {
            var sa = a.GetStream();
            var sb = b.GetStream();
            // Either direction ending closes both connections, which ends the other copy.
            await Task.WhenAny(sa.CopyToAsync(sb), sb.CopyToAsync(sa));
        }
    }

    private static async Task WriteLineAsync(Stream stream, string line) =>
        await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));

    // Byte by byte, so nothing after the line is taken from the stream.
    private static async Task<string?> ReadLineAsync(Stream stream)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            if (one[0] == '\n')
                return sb.ToString();
            sb.Append((char)one[0]);
        }
        return null;
    }
}
