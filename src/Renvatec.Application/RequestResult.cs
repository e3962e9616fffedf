using System;
using System.Threading.Channels;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// The queue serves lower values first and indexes its FIFOs by value, so the members stay 0..n-1.
/// Interactive is a one-off read.
/// </summary>
public enum RequestPriority { Write, Interactive, Poll, Scan }

/// <summary>
/// One Modbus conversation with a device; failures come back inside the RequestResult rather than
/// as exceptions.
/// </summary>
public interface IModbusSession : IAsyncDisposable
{
    event Action<TrafficFrame>? TrafficObserved;
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken);
}

/// <summary>
/// Moves whole frames: ExchangeAsync sends one request frame and returns one whole reply frame, or
/// throws TimeoutException when none arrives in time.
/// </summary>
public interface ITransport : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
    Task<byte[]> ExchangeAsync(byte[] frame, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// A result carries either a decoded response or the error that prevented one.
/// </summary>
public sealed record RequestResult(ModbusResponse? Response, Exception? Error, TimeSpan Elapsed)
{
    /// <summary>
    /// Success needs a response that is not a protocol exception and no recorded error.
    /// </summary>
    public bool IsSuccess => Response is { IsException: false } && Error is null;
}
