using System.IO.Ports;
using Renvatec.Application;
using Renvatec.Domain;

namespace Renvatec.Infrastructure;

/// <summary>
/// One serial port opened with every setting of the definition; the framing rule decides when a
/// reply is whole.
/// </summary>
public abstract class SerialTransport(SerialConnectionDefinition definition, ReplyLengthRule rule) : ITransport
{
    private SerialPort? _port;
    private DateTimeOffset _lastExchange = DateTimeOffset.MinValue;

    public bool IsConnected => _port?.IsOpen == true;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        definition.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        _port?.Dispose();
        // The domain enums order their members differently from System.IO.Ports, so they map by
        // name.
        var port = new SerialPort(
            definition.PortName,
            definition.BaudRate,
            Enum.Parse<Parity>(definition.Parity.ToString()),
            definition.DataBits,
            Enum.Parse<StopBits>(definition.StopBits.ToString()))
        {
            Handshake = Enum.Parse<Handshake>(definition.Handshake.ToString()),
            DtrEnable = definition.DtrEnable,
            RtsEnable = definition.RtsEnable,
            ReadBufferSize = definition.ReadBufferSize,
            WriteBufferSize = definition.WriteBufferSize,
            WriteTimeout = (int)definition.EffectiveWriteTimeout.TotalMilliseconds,
            ReadTimeout = (int)definition.EffectiveResponseTimeout.TotalMilliseconds
        };
        try
        {
            port.Open();
        }
        catch
        {
            port.Dispose();
            throw;
        }

        _port = port;
        return Task.CompletedTask;
    }

    public async Task<byte[]> ExchangeAsync(byte[] frame, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var port = _port ?? throw new InvalidOperationException("The serial port is not open.");
        await ModbusFrameRules.PauseAsync(_lastExchange, definition.EffectiveDelay, cancellationToken).ConfigureAwait(false);
        try
        {
            // Bytes left from an earlier, timed-out reply would otherwise start this one.
            port.DiscardInBuffer();
            port.Write(frame, 0, frame.Length);
            // The port's own asynchronous read cannot be cancelled on every platform, so the
            // received count is polled instead; no read is left pending after a timeout.
            return await ModbusFrameRules.ReadReplyAsync(async (buffer, token) =>
            {
                while (port.BytesToRead == 0)
                {
                    await Task.Delay(2, token).ConfigureAwait(false);
                }

                return port.Read(buffer, 0, Math.Min(buffer.Length, port.BytesToRead));
            }, rule, timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lastExchange = DateTimeOffset.UtcNow;
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        _port?.Dispose();
        _port = null;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
}

public sealed class SerialRtuTransport(SerialConnectionDefinition definition)
    : SerialTransport(definition, ModbusFrameRules.RtuReplyLength)
{
    public static string[] GetPortNames() => SerialPort.GetPortNames();
}

public sealed class SerialAsciiTransport(SerialConnectionDefinition definition)
    : SerialTransport(definition, ModbusFrameRules.AsciiReplyLength);
