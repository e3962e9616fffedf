/*
 * Maps a request outcome to a DataQuality value. A success is Good, and a Modbus exception
 * response is ExceptionResponse; otherwise the error's exception type decides.
 */
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public static class DataQualityClassifier
{
    public static DataQuality FromResult(RequestResult result)
    {
        if (result is { IsSuccess: true })
        {
            return DataQuality.Good;
        }

        if (result?.Response?.IsException == true)
        {
            return DataQuality.ExceptionResponse;
        }

        // A null result, or a failure that carries no error, yields Unknown.
        return result?.Error is null ? DataQuality.Unknown : FromException(result.Error);
    }

    public static DataQuality FromException(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // TaskCanceledException is grouped with timeouts here.
        if (error is TimeoutException or TaskCanceledException)
        {
            return DataQuality.Timeout;
        }

        if (error is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            return DataQuality.Disconnected;
        }

        if (error is InvalidDataException or FormatException or ArgumentException)
        {
            return DataQuality.InvalidData;
        }

        // ModbusProtocolException ends the search without looking at inner exceptions.
        if (error is ModbusProtocolException)
        {
            return DataQuality.Unknown;
        }

        // Unrecognised wrapper exceptions are unwrapped through InnerException until a known type
        // or the end of the chain is reached.
        return error.InnerException is null ? DataQuality.Unknown : FromException(error.InnerException);
    }
}
