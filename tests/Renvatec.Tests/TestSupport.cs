using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public enum Framing { Tcp, Rtu, Ascii }

public static class Fakes
{
    /// <summary>
    /// How long a test waits for a fake to stop or a held exchange to begin: a fake that hangs
    /// fails its test instead of holding the run.
    /// </summary>
    public static readonly TimeSpan StopLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The response timeout for an ordinary exchange, generous for shared and loaded machines.
    /// </summary>
    public static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A loopback port that was free a moment ago and that nothing listens on now.
    /// </summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// A Modbus slave for the tests: holding and input registers hold their own address, coils are on
/// at even addresses, and writes are echoed. Requests to other units than its own get no answer.
/// </summary>
public static class FakeSlave
{
    public static byte[] ReplyPdu(ReadOnlySpan<byte> pdu)
    {
        var function = pdu[0];
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);
        var quantity = BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
        switch (function)
        {
            case 3 or 4:
                var registers = new byte[2 + quantity * 2];
                registers[0] = function;
                registers[1] = (byte)(quantity * 2);
                for (var i = 0; i < quantity; i++)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(registers.AsSpan(2 + i * 2), (ushort)(address + i));
                }

                return registers;
            case 1 or 2:
                var bits = new byte[2 + (quantity + 7) / 8];
                bits[0] = function;
                bits[1] = (byte)((quantity + 7) / 8);
                for (var i = 0; i < quantity; i++)
                {
                    if ((address + i) % 2 == 0) bits[2 + i / 8] |= (byte)(1 << (i % 8));
                }

                return bits;
            default:
                return pdu[..5].ToArray();
        }
    }

    /// <summary>
    /// Parses one request frame in the given framing and returns the reply frame in the same
    /// framing, or null when the request is for another unit.
    /// </summary>
    public static byte[]? Answer(byte[] request, Framing framing, byte unit = 1)
    {
        switch (framing)
        {
            case Framing.Tcp:
                if (request[6] != unit) return null;
                var pdu = ReplyPdu(request.AsSpan(7));
                var tcp = new byte[7 + pdu.Length];
                request.AsSpan(0, 4).CopyTo(tcp);
                BinaryPrimitives.WriteUInt16BigEndian(tcp.AsSpan(4), (ushort)(pdu.Length + 1));
                tcp[6] = unit;
                pdu.CopyTo(tcp, 7);
                return tcp;
            case Framing.Rtu:
                if (request[0] != unit) return null;
                return Rtu(unit, ReplyPdu(request.AsSpan(1, request.Length - 3)));
            default:
                var bytes = Convert.FromHexString(Encoding.ASCII.GetString(request).Trim()[1..]);
                if (bytes[0] != unit) return null;
                return Ascii(unit, ReplyPdu(bytes.AsSpan(1, bytes.Length - 2)));
        }
    }

    public static byte[] Rtu(byte unit, byte[] pdu)
    {
        var frame = new byte[pdu.Length + 3];
        frame[0] = unit;
        pdu.CopyTo(frame, 1);
        var crc = Crc16.Compute(frame.AsSpan(0, frame.Length - 2));
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    public static byte[] Ascii(byte unit, byte[] pdu)
    {
        var body = new byte[pdu.Length + 2];
        body[0] = unit;
        pdu.CopyTo(body, 1);
        byte sum = 0;
        foreach (var value in body.AsSpan(0, body.Length - 1)) sum += value;
        body[^1] = (byte)-sum;
        return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(body) + "\r\n");
    }
}

/// <summary>
/// An in-memory transport: each exchange goes to the handler, which may hold it to test queueing.
/// </summary>
public sealed class FakeTransport(Func<byte[], CancellationToken, Task<byte[]>> handler) : ITransport
{
    public List<byte[]> Sent { get; } = new();
    public bool IsConnected { get; private set; }
    public bool Disposed { get; private set; }

    public static FakeTransport Slave(Framing framing) =>
        new((frame, _) => Task.FromResult(FakeSlave.Answer(frame, framing) ?? throw new TimeoutException("No reply.")));

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        IsConnected = true;
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        IsConnected = false;
        return Task.CompletedTask;
    }

    public Task<byte[]> ExchangeAsync(byte[] frame, TimeSpan timeout, CancellationToken cancellationToken)
    {
        lock (Sent) Sent.Add(frame);
        return handler(frame, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// A Modbus device on a loopback TCP port answering in the given framing; segmentDelay splits
/// each reply into single bytes sent apart, and silent never answers.
/// </summary>
public sealed class LoopbackTcpDevice : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public LoopbackTcpDevice(Framing framing, TimeSpan? segmentDelay = null, bool silent = false)
    {
        _listener.Start();
        _loop = ServeAsync(framing, segmentDelay, silent);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task ServeAsync(Framing framing, TimeSpan? segmentDelay, bool silent)
    {
        try
        {
            using var client = await _listener.AcceptTcpClientAsync(_stop.Token);
            client.NoDelay = true;
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var chunk = new byte[256];
            while (true)
            {
                var count = await stream.ReadAsync(chunk, _stop.Token);
                if (count == 0) return;
                buffer.AddRange(chunk.AsSpan(0, count));
                var length = RequestLength(buffer, framing);
                if (length is null || buffer.Count < length) continue;
                var request = buffer.GetRange(0, length.Value).ToArray();
                buffer.RemoveRange(0, length.Value);
                if (silent || FakeSlave.Answer(request, framing) is not { } reply) continue;
                if (segmentDelay is null)
                {
                    await stream.WriteAsync(reply, _stop.Token);
                    continue;
                }

                foreach (var value in reply)
                {
                    await stream.WriteAsync(new[] { value }, _stop.Token);
                    await Task.Delay(segmentDelay.Value, _stop.Token);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or SocketException)
        {
        }
    }

    /// <summary>
    /// The tests send reads and single writes only, which are eight bytes in RTU.
    /// </summary>
    private static int? RequestLength(List<byte> buffer, Framing framing) => framing switch
    {
        Framing.Tcp => buffer.Count < 6 ? null : 6 + (buffer[4] << 8 | buffer[5]),
        Framing.Rtu => 8,
        _ => buffer.IndexOf((byte)'\n') is var end and >= 0 ? end + 1 : null
    };

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _loop.WaitAsync(Fakes.StopLimit);
    }
}

/// <summary>
/// A Modbus device on a loopback UDP port: one reply datagram per request datagram.
/// </summary>
public sealed class LoopbackUdpDevice : IAsyncDisposable
{
    private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public LoopbackUdpDevice(Framing framing) => _loop = ServeAsync(framing);

    public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

    private async Task ServeAsync(Framing framing)
    {
        try
        {
            while (true)
            {
                var request = await _socket.ReceiveAsync(_stop.Token);
                if (FakeSlave.Answer(request.Buffer, framing) is { } reply)
                {
                    await _socket.SendAsync(reply, request.RemoteEndPoint, _stop.Token);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop.WaitAsync(Fakes.StopLimit);
        _socket.Dispose();
    }
}

/// <summary>
/// A local HTTP server answering each request with the handler's status and JSON body; it keeps
/// every request for the test to read.
/// </summary>
public sealed class LoopbackHttpServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public LoopbackHttpServer(Func<string, string, (int Status, string Body)> handler)
    {
        BaseUri = new Uri($"http://127.0.0.1:{Fakes.ClosedPort()}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _loop = ServeAsync(handler);
    }

    public Uri BaseUri { get; }
    public List<(string Path, string Body)> Requests { get; } = new();

    /// <summary>
    /// A client that gives up after a few seconds instead of HttpClient's default hundred.
    /// </summary>
    public static HttpClient Client() => new() { Timeout = TimeSpan.FromSeconds(10) };

    private async Task ServeAsync(Func<string, string, (int Status, string Body)> handler)
    {
        try
        {
            while (true)
            {
                // GetContextAsync takes no token: the wait is abandoned when the server stops.
                var context = await _listener.GetContextAsync().WaitAsync(_stop.Token);
                using var reader = new StreamReader(context.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                var path = context.Request.Url!.PathAndQuery;
                lock (Requests) Requests.Add((path, body));
                var (status, reply) = handler(path, body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(reply);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _loop.WaitAsync(Fakes.StopLimit);
        _listener.Close();
    }
}
