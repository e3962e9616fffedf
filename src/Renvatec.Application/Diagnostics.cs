/*
 * Declares types for tracing traffic, plus two request-failure exceptions that carry only a
 * message.
 */
using System;
using Renvatec.Domain;

namespace Renvatec.Application;

public enum TrafficDirection { Transmit, Receive, Error }

/// <summary>
/// Frame holds the raw bytes; Elapsed is nullable, so a frame may carry no timing.
/// </summary>
public sealed record TrafficFrame(DateTimeOffset Timestamp, TrafficDirection Direction, string Transport, string CorrelationId, byte[] Frame, TimeSpan? Elapsed, string Detail);

public sealed class RequestQueueFullException : Exception
{
    public RequestQueueFullException(string message) : base(message) { }
}

public sealed class PollRequestSkippedException : Exception
{
    public PollRequestSkippedException(string message) : base(message) { }
}
