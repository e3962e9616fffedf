/*
 * Declares a telemetry session contract and a do-nothing implementation. Every member of that
 * implementation returns at once without using its arguments, so code can run against
 * ITelemetryService with nothing recorded.
 */
namespace Renvatec.Application;

public interface ITelemetryService : IAsyncDisposable
{
    Task StartSessionAsync(IReadOnlyDictionary<string, object?>? properties = null, CancellationToken cancellationToken = default);
    void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null);
    Task EndSessionAsync(string exitReason, IReadOnlyDictionary<string, object?>? properties = null, CancellationToken cancellationToken = default);
    Task FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}

public sealed class NullTelemetryService : ITelemetryService
{
    /// <summary>
    /// It holds no state, so this one shared instance can serve every caller; the implicit public
    /// constructor still allows more instances.
    /// </summary>
    public static NullTelemetryService Instance { get; } = new();

    public Task StartSessionAsync(IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null) { }

    public Task EndSessionAsync(string exitReason, IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// There is nothing to release, so disposing more than once does no harm.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
