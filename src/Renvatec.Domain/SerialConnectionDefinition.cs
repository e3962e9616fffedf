/*
 * Immutable settings for one serial connection. Null timing values fall back to defaults through
 * the Effective properties. Validate checks those effective values, buffer ranges and the
 * RTS/handshake combination, and throws on the first invalid field.
 */
using System;

namespace Renvatec.Domain;

public sealed record SerialConnectionDefinition(
    Guid Id,
    string Name,
    string PortName,
    int BaudRate,
    SerialParity Parity,
    int DataBits,
    SerialStopBits StopBits,
    TimeSpan? ResponseTimeout = null,
    TimeSpan? DelayBetweenRequests = null,
    TimeSpan? WriteTimeout = null,
    SerialHandshake Handshake = SerialHandshake.None,
    bool DtrEnable = false,
    bool RtsEnable = false,
    int ReadBufferSize = 4096,
    int WriteBufferSize = 2048)
{
    public TimeSpan EffectiveResponseTimeout => ResponseTimeout ?? TimeSpan.FromSeconds(1);
    public TimeSpan EffectiveDelay => DelayBetweenRequests ?? TimeSpan.FromMilliseconds(20);
    /// <summary>
    /// With both timeouts null, the write timeout follows the response timeout's own fallback, so
    /// it becomes one second.
    /// </summary>
    public TimeSpan EffectiveWriteTimeout => WriteTimeout ?? EffectiveResponseTimeout;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Connection name is required.", nameof(Name));
        if (string.IsNullOrWhiteSpace(PortName)) throw new ArgumentException("Serial port is required.", nameof(PortName));
        // Both bounds are inclusive, so 300 and 4,000,000 pass while 299 throws.
        if (BaudRate is < 300 or > 4_000_000) throw new ArgumentOutOfRangeException(nameof(BaudRate));
        if (DataBits is < 5 or > 8) throw new ArgumentOutOfRangeException(nameof(DataBits));
        // A null setting passes through its default here. An explicit zero or negative timeout
        // throws, but a zero delay is allowed.
        if (EffectiveResponseTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ResponseTimeout));
        if (EffectiveDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(DelayBetweenRequests));
        if (EffectiveWriteTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(WriteTimeout));
        if (ReadBufferSize is < 128 or > 1_048_576) throw new ArgumentOutOfRangeException(nameof(ReadBufferSize));
        if (WriteBufferSize is < 128 or > 1_048_576) throw new ArgumentOutOfRangeException(nameof(WriteBufferSize));
        // The `or` pattern binds to Handshake before `&&` applies. Forcing RTS on fails only with
        // these two handshake modes; any other Handshake value accepts it.
        if (RtsEnable && Handshake is SerialHandshake.RequestToSend or SerialHandshake.RequestToSendXOnXOff)
            throw new ArgumentException("RTS cannot be forced on while RTS/CTS handshake is enabled.", nameof(RtsEnable));
    }
}
