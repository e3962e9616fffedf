using System;
using System.Threading.Channels;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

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
