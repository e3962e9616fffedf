/*
 * Immutable settings for one TCP connection, with port 502 as the default. Null timing values are
 * replaced by defaults in the Effective properties, which Validate checks; it throws on the first
 * invalid field.
 */
using System;

namespace Renvatec.Domain;

public sealed record TcpConnectionDefinition(
    Guid Id,
    string Name,
    string Host,
    int Port = 502,
    TimeSpan? ConnectTimeout = null,
    TimeSpan? ResponseTimeout = null,
    TimeSpan? DelayBetweenRequests = null,
    bool NoDelay = true,
    bool KeepAlive = true)
{
    public TimeSpan EffectiveConnectTimeout => ConnectTimeout ?? TimeSpan.FromSeconds(2);
    public TimeSpan EffectiveResponseTimeout => ResponseTimeout ?? TimeSpan.FromSeconds(1);
    /// <summary>
    /// Unlike the serial settings, a missing delay means no pause between requests.
    /// </summary>
    public TimeSpan EffectiveDelay => DelayBetweenRequests ?? TimeSpan.Zero;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Connection name is required.", nameof(Name));
        if (string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("Host is required.", nameof(Host));
        // The range is inclusive, so port 0 throws and 65535 passes.
        if (Port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(Port));
        // Both timeouts must be strictly positive, while the delay only has to be non-negative.
        if (EffectiveConnectTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ConnectTimeout));
        if (EffectiveResponseTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ResponseTimeout));
        if (EffectiveDelay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(DelayBetweenRequests));
    }
}
