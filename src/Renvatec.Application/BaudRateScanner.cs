/*
 * Probes candidate baud rates one after another through an IBaudRateProbe and streams each rate
 * with its evidence as soon as that probe finishes. Because this is an async iterator, nothing is
 * checked or probed until enumeration starts.
 */
namespace Renvatec.Application;

/// <summary>
/// Tries one baud rate and reports what the bus answered at it.
/// </summary>
public interface IBaudRateProbe
{
    Task<ScanEvidence> ProbeAsync(int baudRate, CancellationToken cancellationToken);
}

public sealed class BaudRateScanner
{
    public async IAsyncEnumerable<(int BaudRate, ScanEvidence Evidence)> ScanAsync(
        IReadOnlyList<int> candidates,
        IBaudRateProbe probe,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (candidates.Count is 0 or > 32)
            throw new ArgumentOutOfRangeException(nameof(candidates));
        foreach (int baudRate in candidates.Distinct())
        {
            // An out-of-range rate throws only when it is reached, after earlier rates have
            // already been yielded.
            if (baudRate is < 300 or > 4000000)
                throw new ArgumentOutOfRangeException(nameof(candidates));
            cancellationToken.ThrowIfCancellationRequested();
            ScanEvidence evidence = await probe.ProbeAsync(baudRate, cancellationToken);
            yield return (baudRate, evidence);
        }
    }
}
