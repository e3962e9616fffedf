/*
 * Labels data quality, from good through stale, failed or unknown results to never read.
 */
namespace Renvatec.Domain;

public enum DataQuality { Good, Stale, Timeout, Disconnected, ProtocolError, ExceptionResponse, InvalidData, UnknownWriteResult, Unknown, NeverRead }
