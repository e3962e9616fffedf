/*
 * Tracks the last non-normal alarm level for each key and turns each reported level into a list of
 * transitions. A change between two non-normal levels gives a Recovered followed by an Activated,
 * so an alarm is always closed before the next one opens. Keys that return to Normal are removed,
 * so the dictionary holds only active alarms.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

public enum AlarmLevel { Normal, Low, High }
public enum AlarmTransitionKind { Activated, Recovered }

public sealed record AlarmTransition(
    string Key,
    AlarmLevel Previous,
    AlarmLevel Current,
    AlarmTransitionKind Kind,
    DateTimeOffset Timestamp);

public sealed class AlarmStateTracker
{
    private readonly Dictionary<string, AlarmLevel> _states = new(StringComparer.Ordinal);

    public IReadOnlyList<AlarmTransition> Evaluate(string key, AlarmLevel current, DateTimeOffset timestamp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // A missing key reads as Normal. For example, going from Low to High gives [Low→Normal
        // Recovered, Normal→High Activated], both with the same timestamp.
        var previous = _states.GetValueOrDefault(key, AlarmLevel.Normal);
        if (previous == current)
        {
            return [];
        }

        var transitions = new List<AlarmTransition>(2);
        if (previous != AlarmLevel.Normal)
        {
            transitions.Add(new AlarmTransition(key, previous, AlarmLevel.Normal,
                AlarmTransitionKind.Recovered, timestamp));
        }

        if (current != AlarmLevel.Normal)
        {
            transitions.Add(new AlarmTransition(key, AlarmLevel.Normal, current,
                AlarmTransitionKind.Activated, timestamp));
        }

        // Normal is removed rather than stored, which keeps the missing-key default above correct.
        if (current == AlarmLevel.Normal)
        {
            _states.Remove(key);
        }
        else
        {
            _states[key] = current;
        }

        return transitions;
    }

    public void Clear() => _states.Clear();
}
