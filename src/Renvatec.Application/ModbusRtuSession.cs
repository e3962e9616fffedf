/*
 * Queues Modbus RTU requests and runs them one at a time on a background worker that starts in the
 * constructor. ExecuteAsync wraps each request with a completion source and enqueues it, and the
 * caller awaits that source. The worker dequeues items and either skips cancelled ones or
 * exchanges the encoded frame and completes the source with a decoded result or an exception.
 * DisposeAsync cancels the shutdown token and awaits the worker. The worker then fails any items
 * still queued with ObjectDisposedException, and only after that is the transport disconnected and
 * disposed.
 */
using System.Diagnostics;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// Serializes Modbus RTU transactions over one stateful serial transport.
/// A transaction owns the port until its response is decoded, faulted, or timed out.
/// </summary>
public sealed class ModbusRtuSession : IModbusSession, IAsyncDisposable
{
    private readonly ITransport _transport;
    private readonly TimeSpan _timeout;
    private readonly PriorityRequestQueue<WorkItem> _queue;
    private readonly int _pollBacklogLimit;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private int _disposeStarted;

    public ModbusRtuSession(ITransport transport, TimeSpan timeout, int capacity = 256, int pollBacklogLimit = 32)
    {
        _transport = transport;
        _timeout = timeout;
        _queue = new PriorityRequestQueue<WorkItem>(capacity);
        // Keeps the poll limit between 1 and the queue capacity: 0 becomes 1, and 500 with
        // capacity 256 becomes 256.
        _pollBacklogLimit = Math.Clamp(pollBacklogLimit, 1, capacity);
        _worker = Task.Run(ProcessQueueAsync);
    }

    public event Action<TrafficFrame>? TrafficObserved;
    public bool IsConnected => _transport.IsConnected;
    public Task ConnectAsync(CancellationToken cancellationToken) => _transport.ConnectAsync(cancellationToken);

    public async Task<RequestResult> ExecuteAsync(
        ModbusRequest request,
        RequestPriority priority,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so completing an item does not run the caller's code
        // inline on the worker loop.
        var completion = new TaskCompletionSource<RequestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = new WorkItem(request, priority, completion, cancellationToken);
        // Only Poll requests pass a per-priority limit; every other priority is bounded by the
        // queue capacity alone.
        var enqueue = _queue.TryEnqueue(item, priority, priority == RequestPriority.Poll ? _pollBacklogLimit : null);
        if (enqueue == QueueEnqueueResult.PriorityLimitReached)
        {
            return new RequestResult(null, new PollRequestSkippedException("The stale polling request was skipped to prevent backlog."), TimeSpan.Zero);
        }

        if (enqueue != QueueEnqueueResult.Added)
        {
            return new RequestResult(null, new RequestQueueFullException("The serial request queue is full."), TimeSpan.Zero);
        }

        // WaitAsync lets the caller stop waiting on cancellation while the item stays queued, and
        // the worker later sees the cancelled token and skips it.
        return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ProcessQueueAsync()
    {
        try
        {
            while (true)
            {
                var item = await _queue.DequeueAsync(_shutdown.Token).ConfigureAwait(false);
                // An item cancelled while it waited is completed as cancelled without touching the
                // port.
                if (item.CancellationToken.IsCancellationRequested)
                {
                    item.Completion.TrySetCanceled(item.CancellationToken);
                    continue;
                }

                var stopwatch = Stopwatch.StartNew();
                var id = Guid.NewGuid().ToString("N")[..8];
                try
                {
                    // Encoded inside the try, so a request that cannot be encoded fails alone.
                    var frame = ModbusCodec.EncodeRtu(item.Request);
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Transmit, "RTU", id, frame.ToArray(), null, $"FC {(byte)item.Request.Function:00}"));
                    var response = await _transport.ExchangeAsync(frame, _timeout, item.CancellationToken).ConfigureAwait(false);
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Receive, "RTU", id, response.ToArray(), stopwatch.Elapsed, "Response"));
                    var decoded = ModbusCodec.DecodeRtuResponse(item.Request, response);
                    item.Completion.TrySetResult(new RequestResult(decoded, null, stopwatch.Elapsed));
                }
                catch (OperationCanceledException) when (item.CancellationToken.IsCancellationRequested)
                {
                    item.Completion.TrySetCanceled(item.CancellationToken);
                }
                catch (Exception exception)
                {
                    // The error frame carries no bytes, because the encoded frame is out of scope
                    // here.
                    TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Error, "RTU", id, Array.Empty<byte>(), stopwatch.Elapsed, exception.Message));
                    item.Completion.TrySetResult(new RequestResult(null, exception, stopwatch.Elapsed));
                }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs however the loop ends, so no caller is left awaiting an item that will never be
            // processed.
            foreach (var queued in _queue.CompleteAndDrain())
            {
                queued.Completion.TrySetException(new ObjectDisposedException(nameof(ModbusRtuSession)));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        _shutdown.Cancel();
        // The worker already absorbs shutdown cancellation, and this catch guards the await for
        // any that still escapes.
        try { await _worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
        // The transport is closed only after the worker has stopped, so no exchange is in flight
        // during disconnect.
        await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        await _transport.DisposeAsync().ConfigureAwait(false);
        // Disposed last, once nothing can still read the shutdown token.
        _shutdown.Dispose();
    }

    private sealed record WorkItem(
        ModbusRequest Request,
        RequestPriority Priority,
        TaskCompletionSource<RequestResult> Completion,
        CancellationToken CancellationToken);
}
