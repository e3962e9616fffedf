/*
 * Describes one serial request/response check. Request and ExpectedResponse are text in Format's
 * notation, MatchMode and Mask set the comparison, and the timeouts are in milliseconds.
 */
namespace Renvatec.Application;

public sealed class SerialProtocolTemplate
{
    public int Version { get; init; } = 1;
    public string Name { get; init; } = "串口协议模板";
    public SerialPayloadFormat Format { get; init; }
    public string Request { get; init; } = "";
    public string ExpectedResponse { get; init; } = "";
    public SerialMatchMode MatchMode { get; init; }
    public string Mask { get; init; } = "";
    public int ResponseTimeoutMilliseconds { get; init; } = 1000;
    public int InterByteTimeoutMilliseconds { get; init; } = 50;
    public bool AppendModbusCrc { get; init; }
}
