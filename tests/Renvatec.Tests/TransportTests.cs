using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;

namespace Renvatec.Tests;

/// <summary>
/// Each network mode with the session the device view model pairs it with, against a device on
/// loopback. The serial transports share the RTU and ASCII rules tested here.
/// </summary>
public class TransportTests
{
    private static readonly ModbusRequest ReadTwo = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 20, 2);

    private static TcpConnectionDefinition Loopback(int port, TimeSpan? responseTimeout = null) =>
        new(Guid.NewGuid(), "device", "127.0.0.1", port, ResponseTimeout: responseTimeout ?? Fakes.ExchangeTimeout);

    public static TheoryData<ConnectionCase> Modes => new()
    {
        ConnectionCase.ModbusTcp, ConnectionCase.ModbusUdp, ConnectionCase.RtuOverTcp, ConnectionCase.AsciiOverTcp, ConnectionCase.AsciiOverUdp
    };

    public enum ConnectionCase { ModbusTcp, ModbusUdp, RtuOverTcp, AsciiOverTcp, AsciiOverUdp }

    /// <summary>
    /// Modbus UDP keeps MBAP framing and uses the TCP session. RTU and ASCII over a network use the
    /// encoded session with their wire format.
    /// </summary>
    private static IModbusSession Pair(ConnectionCase mode, TcpConnectionDefinition definition) => mode switch
    {
        ConnectionCase.ModbusTcp => new ModbusTcpSession(new TcpTransport(definition), definition.EffectiveResponseTimeout),
        ConnectionCase.ModbusUdp => new ModbusTcpSession(new UdpTransport(definition), definition.EffectiveResponseTimeout),
        ConnectionCase.RtuOverTcp => new ModbusEncodedSession(new RawTcpTransport(definition, asciiDelimited: false), definition.EffectiveResponseTimeout, ModbusWireFormat.Rtu, "RTU/TCP"),
        ConnectionCase.AsciiOverTcp => new ModbusEncodedSession(new RawTcpTransport(definition, asciiDelimited: true), definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii, "ASCII/TCP"),
        _ => new ModbusEncodedSession(new UdpTransport(definition), definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii, "ASCII/UDP")
    };

    [Theory]
    [MemberData(nameof(Modes))]
    public async Task Each_network_mode_reads_holding_registers(ConnectionCase mode)
    {
        var framing = mode switch
        {
            ConnectionCase.ModbusTcp or ConnectionCase.ModbusUdp => Framing.Tcp,
            ConnectionCase.RtuOverTcp => Framing.Rtu,
            _ => Framing.Ascii
        };
        // UDP modes get a UDP device and the rest a TCP device, each in the framing of its mode.
        IAsyncDisposable device = mode is ConnectionCase.ModbusUdp or ConnectionCase.AsciiOverUdp
            ? new LoopbackUdpDevice(framing)
            : new LoopbackTcpDevice(framing);
        await using var _ = device;
        var port = device is LoopbackUdpDevice udp ? udp.Port : ((LoopbackTcpDevice)device).Port;
        await using var session = Pair(mode, Loopback(port));
        await session.ConnectAsync(CancellationToken.None);

        var first = await session.ExecuteAsync(ReadTwo, RequestPriority.Interactive, CancellationToken.None);
        // A second read on the same connection: the different address shows that each reply
        // matched its own request.
        var second = await session.ExecuteAsync(ReadTwo with { Address = 30 }, RequestPriority.Poll, CancellationToken.None);

        Assert.True(session.IsConnected);
        Assert.Null(first.Error);
        Assert.Null(second.Error);
        Assert.Equal(new byte[] { 0, 20, 0, 21 }, first.Response!.Data);
        Assert.Equal(new byte[] { 0, 30, 0, 31 }, second.Response!.Data);
    }

    [Fact]
    public async Task A_silent_device_gives_a_timeout()
    {
        await using var device = new LoopbackTcpDevice(Framing.Tcp, silent: true);
        // A 200 ms response timeout keeps the silent case short.
        await using var session = Pair(ConnectionCase.ModbusTcp, Loopback(device.Port, TimeSpan.FromMilliseconds(200)));
        await session.ConnectAsync(CancellationToken.None);

        var result = await session.ExecuteAsync(ReadTwo, RequestPriority.Interactive, CancellationToken.None);

        Assert.IsType<TimeoutException>(result.Error);
    }

    [Fact]
    public async Task An_rtu_reply_in_several_segments_is_read_whole()
    {
        // At 15 ms per byte, the 9-byte reply to a two-register read arrives over about 135 ms in
        // separate segments.
        await using var device = new LoopbackTcpDevice(Framing.Rtu, segmentDelay: TimeSpan.FromMilliseconds(15));
        await using var session = Pair(ConnectionCase.RtuOverTcp, Loopback(device.Port));
        await session.ConnectAsync(CancellationToken.None);

        var result = await session.ExecuteAsync(ReadTwo, RequestPriority.Interactive, CancellationToken.None);

        Assert.Null(result.Error);
        Assert.Equal(new byte[] { 0, 20, 0, 21 }, result.Response!.Data);
    }

    [Fact]
    public async Task Connect_validates_the_definition_and_a_closed_port_fails()
    {
        await using var blank = new TcpTransport(new TcpConnectionDefinition(Guid.NewGuid(), "device", " "));
        await Assert.ThrowsAsync<ArgumentException>(() => blank.ConnectAsync(CancellationToken.None));

        await using var refused = new TcpTransport(Loopback(Fakes.ClosedPort()));
        // A refused connect throws and leaves the transport disconnected.
        await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => refused.ConnectAsync(CancellationToken.None));
        Assert.False(refused.IsConnected);
    }

    [Fact]
    public void Reply_rules_find_the_end_of_each_frame()
    {
        Assert.Null(ModbusFrameRules.RtuReplyLength([0x01, 0x03]));
        // A read reply's length comes from its byte count: unit, function and count make 3, plus 4
        // data bytes and a 2-byte CRC, 9 in all.
        Assert.Equal(9, ModbusFrameRules.RtuReplyLength([0x01, 0x03, 0x04]));
        // An exception reply, with the function's high bit set, is unit, function, code and CRC: 5
        // bytes.
        Assert.Equal(5, ModbusFrameRules.RtuReplyLength([0x01, 0x83]));
        Assert.Equal(8, ModbusFrameRules.RtuReplyLength([0x01, 0x10]));
        Assert.Null(ModbusFrameRules.AsciiReplyLength(":0103"u8));
        // An ASCII reply ends after its first CR LF. The ':' after it belongs to the next frame.
        Assert.Equal(5, ModbusFrameRules.AsciiReplyLength(":01\r\n:"u8));
        // Six header bytes plus an MBAP length of 6 make 12.
        Assert.Equal(12, ModbusFrameRules.MbapReplyLength([0, 1, 0, 0, 0, 6]));
    }
}
