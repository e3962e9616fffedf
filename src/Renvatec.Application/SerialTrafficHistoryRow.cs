/*
 * Immutable record of one traffic log entry, with a nullable match result.
 */
namespace Renvatec.Application;

public sealed record SerialTrafficHistoryRow(
    DateTimeOffset Timestamp,
    string Operation,
    string Parameters,
    string Transmit,
    string Receive,
    bool? Matched,
    string Detail);
