/*
 * Probes Modbus unit addresses one at a time in ascending order, yielding one evidence record per
 * address as each probe finishes. The simpler overload builds a holding-register read probe and
 * forwards to the general one, which checks its arguments, then sends each request through the
 * shared session at scan priority and waits between addresses.
 */
using System.Runtime.CompilerServices;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// 单播读探测的低速 1..247 站址扫描器。
/// </summary>
/// <remarks>
/// 默认只发地址范围指定的固定功能码探测请求，遍历从不标记为广播；
/// 每次成功、超时或 Modbus 异常响应都会产生独立证据，调用方必须显式确认真实设备。
/// </remarks>
public sealed class UnitScanner
{
    private readonly IModbusSession _session;

    /// <summary>
    /// 创建绑定到调用方主机会话的扫描器。
    /// </summary>
    /// <param name="session">不会由扫描器关闭的会话。</param>
    public UnitScanner(IModbusSession session) => _session = session;

    /// <summary>
    /// 按升序逐个单播探测指定站址范围。
    /// </summary>
    /// <param name="first">包含起始站址。</param>
    /// <param name="last">包含结束站址。</param>
    /// <param name="probeAddress">用于读探测的起始地址。</param>
    /// <param name="delay">相邻站址之间的等待时间。</param>
    /// <param name="cancellationToken">停止整次扫描的取消信号。</param>
    /// <returns>与实际发送顺序一致的逐站址证据。</returns>
    public async IAsyncEnumerable<ScanEvidence> ScanAsync(
        byte first, byte last, ushort probeAddress, TimeSpan delay,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The probe reads from probeAddress with 1 as its third argument.
        await foreach (var evidence in ScanAsync(first, last, new ScanProbeDefinition(ModbusFunction.ReadHoldingRegisters, probeAddress, 1), delay, cancellationToken))
        {
            yield return evidence;
        }
    }

    /// <summary>
    /// 使用调用方高时效确认的固定单播读功能码枚举站址。
    /// </summary>
    /// <param name="first">包含起始站址。</param>
    /// <param name="last">包含结束站址。</param>
    /// <param name="probe">固定单播探测事务定义。</param>
    /// <param name="delay">相邻站址之间的等待时间。</param>
    /// <param name="cancellationToken">停止整次扫描的取消信号。</param>
    /// <returns>与实际发送顺序一致的逐站址证据。</returns>
    public async IAsyncEnumerable<ScanEvidence> ScanAsync(
        byte first, byte last, ScanProbeDefinition probe, TimeSpan delay,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(probe);
        // Capping last at 247 also keeps the byte counter from wrapping past 255, which would make
        // the loop condition always true.
        if (first is 0 or > 247 || last < first || last > 247) { throw new ArgumentOutOfRangeException(nameof(first)); }
        if (delay < TimeSpan.FromMilliseconds(20)) { throw new ArgumentOutOfRangeException(nameof(delay)); }
        // The request is built and discarded, so any exception from building the request for first
        // surfaces before the session is used.
        probe.CreateRequest(first);
        for (var address = first; address <= last; address++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = probe.CreateRequest(address);
            var result = await _session.ExecuteAsync(request, RequestPriority.Scan, cancellationToken).ConfigureAwait(false);
            // Responded is true for any response, including a Modbus exception. The message is the
            // session error if present, otherwise the exception code, otherwise the fixed success
            // text.
            yield return new ScanEvidence(
                address,
                result.Response is not null,
                result.Response?.Exception,
                result.Elapsed,
                result.Error?.Message ?? result.Response?.Exception?.ToString() ?? "有效响应");
            // The wait also follows the last address, so the stream ends only after one final
            // delay.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }
}
