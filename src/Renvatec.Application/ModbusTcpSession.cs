/*
 * Runs Modbus TCP requests one at a time over a single transport, using one background worker that
 * pulls from a priority queue. Callers enqueue a work item that holds a completion source, then
 * await it. The worker encodes, exchanges and decodes each request in turn and raises
 * TrafficObserved for transmit, receive and error frames. Failures come back inside RequestResult
 * rather than as exceptions; only the caller's own cancellation surfaces as cancellation. Disposal
 * stops the worker, fails any items still queued with ObjectDisposedException, and then
 * disconnects and disposes the transport.
 */
using System.Diagnostics;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class ModbusTcpSession : IModbusSession
{
    private readonly ITransport _transport;
    private readonly TimeSpan _timeout;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly PriorityRequestQueue<WorkItem> _queue;
    private readonly int _pollBacklogLimit;
    private readonly Task _worker;
    /// <summary>
    /// Incremented atomically and cast to ushort, so transaction IDs start at 1 and wrap from 65535
    /// to 0.
    /// </summary>
    private int _transactionId;
    /// <summary>
    /// Set from 0 to 1 by the first DisposeAsync, so teardown runs once.
    /// </summary>
    private int _disposeStarted;

    public ModbusTcpSession(ITransport transport, TimeSpan timeout, int capacity = 256, int pollBacklogLimit = 32)
    {
        _transport = transport;
        _timeout = timeout;
        _queue = new PriorityRequestQueue<WorkItem>(capacity);
        // Keeps the poll backlog between 1 and capacity; for example, a limit of 0 becomes 1.
        _pollBacklogLimit = Math.Clamp(pollBacklogLimit, 1, capacity);
        // The worker starts at once and runs until DisposeAsync cancels _shutdown.
        _worker = Task.Run(ProcessQueueAsync);
    }

    public bool IsConnected => _transport.IsConnected;
    public event Action<TrafficFrame>? TrafficObserved;

    public Task ConnectAsync(CancellationToken cancellationToken)
        => _transport.ConnectAsync(cancellationToken);

    public async Task<RequestResult> ExecuteAsync(
        ModbusRequest request,
        RequestPriority priority,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the worker, so a slow
        // caller cannot stall the queue.
        var completion = new TaskCompletionSource<RequestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = new WorkItem(request, priority, completion, cancellationToken);
        // Only Poll requests get a per-level cap. With the default of 32, a 33rd queued poll is
        // refused while other priorities can still fill up to capacity.
        var result = _queue.TryEnqueue(item, priority, priority == RequestPriority.Poll ? _pollBacklogLimit : null);
        if (result == QueueEnqueueResult.PriorityLimitReached)
        {
            return new RequestResult(null, new PollRequestSkippedException(
                "The stale polling request was skipped to prevent backlog."), TimeSpan.Zero);
        }

        // Covers both Full and Completed, so requests made after disposal are also reported as a
        // full queue.
        if (result != QueueEnqueueResult.Added)
        {
            return new RequestResult(null, new RequestQueueFullException(
                "The connection request queue is full."), TimeSpan.Zero);
        }

        // WaitAsync lets the caller stop waiting early. The item stays queued, and the worker
        // discards it when it is dequeued.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            while (true)
            {
                var item = await _queue.DequeueAsync(_shutdown.Token).ConfigureAwait(false);
                // Items cancelled while waiting are finished without using the transport or a
                // transaction ID.
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Completion.TrySetCanceled(item.CancellationToken);
                    continue;
                }

                var stopwatch = Stopwatch.StartNew();
                var transactionId = (ushort)Interlocked.Increment(ref _transactionId);
                var frameId = transactionId.ToString();
                // Stays empty if encoding throws, so the error frame for that case carries no
                // bytes.
                byte[] frame = [];
                try
                {
                    // Encoded inside the try, so a request that cannot be encoded fails alone.
                    frame = ModbusCodec.EncodeTcp(item.Request, transactionId);
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Transmit, "TCP",
                        frameId, frame.ToArray(), null, $"FC {(byte)item.Request.Function:00}"));
                    var responseFrame = await _transport.ExchangeAsync(frame, _timeout, item.CancellationToken)
                        .ConfigureAwait(false);
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Receive, "TCP",
                        frameId, responseFrame.ToArray(), stopwatch.Elapsed, "Response"));
                    var response = ModbusCodec.DecodeTcpResponse(item.Request, transactionId, responseFrame);
                    item.Completion.TrySetResult(new RequestResult(response, null, stopwatch.Elapsed));
                }
                catch (OperationCanceledException) when (item.CancellationToken.IsCancellationRequested)
                {
                    // Only the caller's own token is reported as cancellation; any other
                    // cancellation falls through to the general handler and becomes a failed
                    // result.
                    item.Completion.TrySetCanceled(item.CancellationToken);
                }
                catch (Exception exception)
                {
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Error, "TCP",
                        frameId, frame.ToArray(), stopwatch.Elapsed, exception.Message));
                    // The error is stored in the result instead of escaping, so the loop moves on
                    // to the next item.
                    item.Completion.TrySetResult(new RequestResult(null, exception, stopwatch.Elapsed));
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on shutdown or if the loop faults. It marks the queue completed, so later
            // ExecuteAsync calls fail fast, and fails every item still pending.
            foreach (var item in _queue.CompleteAndDrain())
            {
                item.Completion.TrySetException(new ObjectDisposedException(nameof(ModbusTcpSession)));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // This wakes the worker from DequeueAsync. An exchange in progress uses the item's token,
        // so disposal waits for that exchange to finish.
        _shutdown.Cancel();
        try
        {
            // Awaiting the worker ensures the drain has run before the transport is closed.
            await _worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        await _transport.DisposeAsync().ConfigureAwait(false);
        _shutdown.Dispose();
    }

    private sealed record WorkItem(
        ModbusRequest Request,
        RequestPriority Priority,
        TaskCompletionSource<RequestResult> Completion,
        CancellationToken CancellationToken);
}
