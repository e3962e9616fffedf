/*
 * Tests the Modbus request sessions for TCP, RTU and the encoded wire format over fake transports.
 * Most tests use a transport whose first exchange waits on a gate. While it waits, later requests
 * sit in the session queue, and the test checks ordering, backlog limits, cancellation and
 * disposal before releasing the gate to let the queue drain. Other tests cover traffic events,
 * requests that cannot be encoded, CRC errors and timeouts. The session returns all of these as
 * failed results rather than throwing.
 */
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class SessionTests
{
    private static readonly TimeSpan Timeout = Fakes.ExchangeTimeout;

    /// <summary>
    /// Every read targets unit 1 holding registers, so the start address alone tells the sent
    /// frames apart.
    /// </summary>
    private static ModbusRequest Read(ushort address, ushort quantity = 1) =>
        ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, address, quantity);

    /// <summary>
    /// A transport whose first exchange waits for the gate, so later requests pile up in the queue.
    /// </summary>
    private static (FakeTransport Transport, TaskCompletionSource Gate, TaskCompletionSource Entered) Held(Framing framing)
    {
        // Entered tells the test that the first exchange has begun, so the session is busy before
        // more requests are queued.
        var gate = new TaskCompletionSource();
        var entered = new TaskCompletionSource();
        // Only the first exchange waits; every later one is answered at once.
        var first = true;
        var transport = new FakeTransport(async (frame, token) =>
        {
            if (first)
            {
                first = false;
                entered.SetResult();
                // Waiting with the token lets cancellation end the hold. A gate set with an
                // exception fails the exchange with that exception.
                await gate.Task.WaitAsync(token);
            }

            return FakeSlave.Answer(frame, framing)!;
        });
        return (transport, gate, entered);
    }

    [Fact]
    public async Task Tcp_session_reads_and_reports_its_traffic()
    {
        var transport = FakeTransport.Slave(Framing.Tcp);
        await using var session = new ModbusTcpSession(transport, Timeout);
        var frames = new List<TrafficFrame>();
        // Subscribing before the request captures both the transmit frame and the receive frame.
        session.TrafficObserved += frames.Add;
        await session.ConnectAsync(CancellationToken.None);

        var result = await session.ExecuteAsync(Read(10, 2), RequestPriority.Interactive, CancellationToken.None);

        Assert.True(result.IsSuccess);
        // The fake slave answers each register with its own address, so reading two registers from
        // 10 gives the big-endian words 10 and 11.
        Assert.Equal(new byte[] { 0, 10, 0, 11 }, result.Response!.Data);
        Assert.Equal([TrafficDirection.Transmit, TrafficDirection.Receive], frames.Select(frame => frame.Direction));
        // Both frames of one exchange share a correlation id.
        Assert.Equal(frames[0].CorrelationId, frames[1].CorrelationId);
    }

    [Fact]
    public async Task Queued_requests_are_served_by_priority_then_in_order()
    {
        var (transport, gate, entered) = Held(Framing.Tcp);
        await using var session = new ModbusTcpSession(transport, Timeout);
        var first = session.ExecuteAsync(Read(0), RequestPriority.Poll, CancellationToken.None);
        // Wait until the first poll holds the transport, so that all four requests below queue up.
        await entered.Task.WaitAsync(Fakes.StopLimit);
        var queued = new[]
        {
            session.ExecuteAsync(Read(4), RequestPriority.Scan, CancellationToken.None),
            session.ExecuteAsync(Read(3), RequestPriority.Poll, CancellationToken.None),
            session.ExecuteAsync(Read(2), RequestPriority.Interactive, CancellationToken.None),
            session.ExecuteAsync(Read(1), RequestPriority.Write, CancellationToken.None)
        };
        gate.SetResult();
        // Expected send order: the running poll, then Write, Interactive, Poll and Scan, whatever
        // the order of submission.
        await Task.WhenAll(queued.Append(first));

        // The address is the frame's ninth and tenth byte in MBAP framing.
        Assert.Equal([0, 1, 2, 3, 4], transport.Sent.Select(frame => frame[9]));
    }

    [Fact]
    public async Task Polls_beyond_the_backlog_are_skipped_and_a_full_queue_refuses()
    {
        var (transport, gate, entered) = Held(Framing.Rtu);
        // Capacity 2 with a poll backlog of 1. While the interactive read runs, one queued poll
        // fills the backlog, the next poll is skipped, one write fills the queue, and a second
        // write is refused.
        await using var session = new ModbusRtuSession(transport, Timeout, capacity: 2, pollBacklogLimit: 1);
        var running = session.ExecuteAsync(Read(0), RequestPriority.Interactive, CancellationToken.None);
        await entered.Task.WaitAsync(Fakes.StopLimit);
        var queuedPoll = session.ExecuteAsync(Read(1), RequestPriority.Poll, CancellationToken.None);

        // A skipped poll comes back as a result that carries the error; nothing is thrown.
        var skipped = await session.ExecuteAsync(Read(2), RequestPriority.Poll, CancellationToken.None);
        Assert.IsType<PollRequestSkippedException>(skipped.Error);

        var queuedWrite = session.ExecuteAsync(Read(3), RequestPriority.Write, CancellationToken.None);
        var full = await session.ExecuteAsync(Read(4), RequestPriority.Write, CancellationToken.None);
        Assert.IsType<RequestQueueFullException>(full.Error);

        gate.SetResult();
        Assert.All(await Task.WhenAll(running, queuedPoll, queuedWrite), result => Assert.True(result.IsSuccess));
    }

    [Fact]
    public async Task A_request_cancelled_while_queued_never_reaches_the_transport()
    {
        var (transport, gate, entered) = Held(Framing.Tcp);
        await using var session = new ModbusTcpSession(transport, Timeout);
        var running = session.ExecuteAsync(Read(0), RequestPriority.Poll, CancellationToken.None);
        await entered.Task.WaitAsync(Fakes.StopLimit);
        using var cancellation = new CancellationTokenSource();
        // Cancelled while still queued behind the held read.
        var cancelled = session.ExecuteAsync(Read(7), RequestPriority.Interactive, cancellation.Token);
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        gate.SetResult();
        await running;
        // A later request is still served, so the cancelled one left the queue usable.
        var after = await session.ExecuteAsync(Read(8), RequestPriority.Interactive, CancellationToken.None);

        Assert.True(after.IsSuccess);
        // frame[9] is the low byte of the start address, so address 7 was never sent.
        Assert.DoesNotContain(transport.Sent, frame => frame[9] == 7);
    }

    [Fact]
    public async Task Dispose_fails_queued_requests_and_closes_the_transport()
    {
        var (transport, gate, entered) = Held(Framing.Rtu);
        var session = new ModbusRtuSession(transport, Timeout);
        var running = session.ExecuteAsync(Read(0), RequestPriority.Poll, CancellationToken.None);
        await entered.Task.WaitAsync(Fakes.StopLimit);
        var queued = session.ExecuteAsync(Read(1), RequestPriority.Poll, CancellationToken.None);

        // Dispose waits for the exchange in flight, then fails what is still queued.
        var disposing = session.DisposeAsync().AsTask();
        gate.SetResult();
        await disposing;

        Assert.True((await running).IsSuccess);
        // Queued requests are failed by throwing ObjectDisposedException, unlike a skip or a full
        // queue, which come back in the result.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => queued);
        Assert.True(transport.Disposed);
        var late = await session.ExecuteAsync(Read(2), RequestPriority.Poll, CancellationToken.None);
        // After disposal a new request gets RequestQueueFullException in its result.
        Assert.IsType<RequestQueueFullException>(late.Error);
    }

    [Fact]
    public async Task Encoded_session_disposed_mid_exchange_returns_the_exchange_failure()
    {
        var (transport, gate, entered) = Held(Framing.Rtu);
        var session = new ModbusEncodedSession(transport, Timeout, ModbusWireFormat.Rtu, "RTU");
        var running = session.ExecuteAsync(Read(0), RequestPriority.Interactive, CancellationToken.None);
        await entered.Task.WaitAsync(Fakes.StopLimit);

        // Closing the port ends the exchange in flight with an I/O error.
        var disposing = session.DisposeAsync().AsTask();
        gate.SetException(new IOException("The port was closed."));
        await disposing.WaitAsync(Fakes.StopLimit);

        // The exchange's own IOException is returned in place of a disposal error, and the
        // transport is still closed.
        Assert.IsType<IOException>((await running.WaitAsync(Fakes.StopLimit)).Error);
        Assert.True(transport.Disposed);
    }

    [Theory]
    [InlineData(Framing.Tcp)]
    [InlineData(Framing.Rtu)]
    public async Task A_request_that_cannot_be_encoded_fails_alone_and_the_queue_goes_on(Framing framing)
    {
        var transport = FakeTransport.Slave(framing);
        // The same case runs through the shared interface over both framings.
        await using IModbusSession session = framing == Framing.Tcp
            ? new ModbusTcpSession(transport, Timeout)
            : new ModbusRtuSession(transport, Timeout);
        // A single register write needs two value bytes; this one has none.
        var unencodable = new ModbusRequest(1, ModbusFunction.WriteSingleRegister, 0, 1, []);

        // WaitAsync bounds each await, so a stalled queue fails the test instead of hanging it.
        var failed = await session.ExecuteAsync(unencodable, RequestPriority.Write, CancellationToken.None).WaitAsync(Fakes.StopLimit);
        var next = await session.ExecuteAsync(Read(3), RequestPriority.Interactive, CancellationToken.None).WaitAsync(Fakes.StopLimit);

        // The encoding error comes back in the result, and the next request is still served.
        Assert.IsType<ArgumentException>(failed.Error);
        Assert.True(next.IsSuccess);
    }

    [Fact]
    public async Task Rtu_session_returns_a_bad_crc_as_a_failed_result()
    {
        var transport = new FakeTransport((frame, _) =>
        {
            var reply = FakeSlave.Answer(frame, Framing.Rtu)!;
            // Flipping bits in the last byte corrupts the RTU CRC at the end of the reply.
            reply[^1] ^= 0x55;
            return Task.FromResult(reply);
        });
        await using var session = new ModbusRtuSession(transport, Timeout);
        var frames = new List<TrafficFrame>();
        session.TrafficObserved += frames.Add;

        var result = await session.ExecuteAsync(Read(0), RequestPriority.Interactive, CancellationToken.None);

        // The bad CRC comes back as a protocol exception in the result, and it is also reported as
        // an error traffic frame.
        Assert.IsType<ModbusProtocolException>(result.Error);
        Assert.Equal(TrafficDirection.Error, frames[^1].Direction);
    }

    [Fact]
    public async Task Encoded_session_reads_ascii_and_reports_a_timeout_as_an_error_frame()
    {
        var transport = FakeTransport.Slave(Framing.Ascii);
        await using var session = new ModbusEncodedSession(transport, Timeout, ModbusWireFormat.Ascii, "ASCII");
        var frames = new List<TrafficFrame>();
        session.TrafficObserved += frames.Add;

        var ok = await session.ExecuteAsync(Read(5), RequestPriority.Interactive, CancellationToken.None);
        // Unit 9 gets no reply from the fake slave, so this request runs into the session timeout.
        var silent = await session.ExecuteAsync(ModbusCodec.CreateRead(9, ModbusFunction.ReadHoldingRegisters, 0, 1),
            RequestPriority.Interactive, CancellationToken.None);

        Assert.Equal(new byte[] { 0, 5 }, ok.Response!.Data);
        Assert.IsType<TimeoutException>(silent.Error);
        // The timeout is reported as an error frame where a receive frame would be, and every
        // frame carries the transport name given to the session.
        Assert.Equal([TrafficDirection.Transmit, TrafficDirection.Receive, TrafficDirection.Transmit, TrafficDirection.Error],
            frames.Select(frame => frame.Direction));
        Assert.All(frames, frame => Assert.Equal("ASCII", frame.Transport));
    }
}
