/*
 * Sends one Modbus request at a time over a serial transport, framing it as RTU or ASCII according
 * to the format fixed at construction. ExecuteAsync holds a one-slot semaphore for the whole
 * request: it encodes, reports the outgoing frame to TrafficObserved, exchanges it under the
 * timeout, reports the reply, and decodes it into a RequestResult. Failures other than
 * cancellation come back as a result carrying the exception, plus an Error traffic frame.
 * DisposeAsync closes and disposes the transport first, then takes the gate before disposing it.
 */
using System.Diagnostics;
using Renvatec.Protocol;

namespace Renvatec.Application;

public enum ModbusWireFormat { Rtu, Ascii }

/// <summary>Serial Modbus over RTU or ASCII framing.</summary>
public sealed class ModbusEncodedSession : IModbusSession, IAsyncDisposable
{
    private readonly ITransport _transport;
    private readonly TimeSpan _timeout;
    private readonly ModbusWireFormat _format;
    private readonly string _label;
    /// <summary>
    /// One-slot gate, so at most one exchange is on the port at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Zero until the first DisposeAsync call swaps it to one atomically.
    /// </summary>
    private int _disposeStarted;

    public ModbusEncodedSession(ITransport transport, TimeSpan timeout, ModbusWireFormat format, string label)
    {
        _transport = transport;
        _timeout = timeout;
        _format = format;
        _label = label;
    }

    public event Action<TrafficFrame>? TrafficObserved;
    public bool IsConnected => _transport.IsConnected;
    public Task ConnectAsync(CancellationToken cancellationToken) => _transport.ConnectAsync(cancellationToken);

    public async Task<RequestResult> ExecuteAsync(ModbusRequest request, RequestPriority priority, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // Eight hex characters that tie the transmit, receive and error frames of one exchange
            // together.
            var id = Guid.NewGuid().ToString("N")[..8];
            // Encoding happens outside the inner try, so an encoding exception reaches the caller
            // instead of becoming a failed result.
            var frame = _format == ModbusWireFormat.Rtu
                ? ModbusCodec.EncodeRtu(request)
                : ModbusCodec.EncodeAscii(request);
            try
            {
                // The format pads the function code to two digits, so function 3 is labelled "FC
                // 03".
                TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Transmit, _label, id, frame, null, $"FC {(byte)request.Function:00}"));
                var response = await _transport.ExchangeAsync(frame, _timeout, cancellationToken).ConfigureAwait(false);
                TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Receive, _label, id, response, stopwatch.Elapsed, "Response"));
                var decoded = _format == ModbusWireFormat.Rtu
                    ? ModbusCodec.DecodeRtuResponse(request, response)
                    : ModbusCodec.DecodeAsciiResponse(request, response);
                return new RequestResult(decoded, null, stopwatch.Elapsed);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                TrafficObserved?.Invoke(new TrafficFrame(DateTimeOffset.Now, TrafficDirection.Error, _label, id, frame, stopwatch.Elapsed, exception.Message));
                return new RequestResult(null, exception, stopwatch.Elapsed);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller runs the shutdown; later calls return at once.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        await _transport.DisposeAsync().ConfigureAwait(false);
        // The gate is taken before it is disposed, so an exchange that the closed port ends
        // releases it first instead of failing on a disposed gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        _gate.Dispose();
    }
}
