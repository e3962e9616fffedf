/*
 * Bounded multi-level FIFO with one queue per RequestPriority member, selected by casting the
 * priority to int, and a semaphore whose count tracks queued items. A dequeue waits for a permit,
 * then takes from the first non-empty queue in enum order, so earlier members are served first.
 * CompleteAndDrain closes the queue to new items and returns everything still waiting.
 */
namespace Renvatec.Application;

public enum QueueEnqueueResult { Added, Full, PriorityLimitReached, Completed }

internal sealed class PriorityRequestQueue<T>
{
    private readonly int _capacity;
    private readonly Queue<T>[] _queues = Enum.GetValues<RequestPriority>().Select(_ => new Queue<T>()).ToArray();
    private readonly SemaphoreSlim _available = new(0);
    private readonly object _sync = new();
    private int _count;
    private bool _completed;

    public PriorityRequestQueue(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public QueueEnqueueResult TryEnqueue(T item, RequestPriority priority, int? priorityLimit = null)
    {
        lock (_sync)
        {
            if (_completed)
            {
                return QueueEnqueueResult.Completed;
            }

            // Capacity counts items across all levels, while priorityLimit caps only the requested
            // level.
            if (_count >= _capacity)
            {
                return QueueEnqueueResult.Full;
            }

            // Example: with limit 32 and 32 items already at this level, the item is refused even
            // though total capacity may remain.
            if (priorityLimit is int limit && _queues[(int)priority].Count >= limit)
            {
                return QueueEnqueueResult.PriorityLimitReached;
            }

            _queues[(int)priority].Enqueue(item);
            _count++;
            // Releasing inside the lock pairs exactly one permit with each added item.
            _available.Release();
            return QueueEnqueueResult.Added;
        }
    }

    public async ValueTask<T> DequeueAsync(CancellationToken cancellationToken)
    {
        // Waits outside the lock so enqueuers are not blocked while no items are available.
        await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            foreach (var queue in _queues)
            {
                if (queue.Count == 0)
                {
                    continue;
                }

                _count--;
                return queue.Dequeue();
            }
        }

        // Reached only when a permit was taken but every queue was empty.
        throw new InvalidOperationException("The queue signal and item count are inconsistent.");
    }

    public IReadOnlyList<T> CompleteAndDrain()
    {
        lock (_sync)
        {
            _completed = true;
            var remaining = new List<T>(_count);
            foreach (var queue in _queues)
            {
                while (queue.Count > 0)
                {
                    remaining.Add(queue.Dequeue());
                }
            }

            // Reset to match the emptied queues; items already returned are now owned by the
            // caller.
            _count = 0;
            return remaining;
        }
    }
}
