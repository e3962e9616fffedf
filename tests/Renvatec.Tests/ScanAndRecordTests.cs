/*
 * Tests the scanners and the CSV recorder. Unit scanning runs a TCP session over a fake transport
 * that answers according to the unit id byte; the tests check one piece of evidence per address,
 * in order, and that bad ranges, timeouts or probes are refused before any frame goes out.
 * Baud-rate scanning uses a probe that records each rate it is asked about. The recorder tests
 * give each test class instance its own temporary folder, removed on Dispose, and check the
 * header, quoting, appending, the fallback when a header differs, and failures that stick.
 */
using System.Text;
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class ScanTests
{
    /// <summary>
    /// Unit 2 answers, unit 3 answers with an exception, every other unit stays silent.
    /// </summary>
    private static FakeTransport Bus() => new((frame, _) => Task.FromResult(frame[6] switch
    {
        2 => FakeSlave.Answer(frame, Framing.Tcp, 2)!,
        3 => [frame[0], frame[1], 0, 0, 0, 3, 3, 0x84, 0x02],
        _ => throw new TimeoutException("No reply.")
    }));

    [Fact]
    public async Task Unit_scan_reports_evidence_for_every_address_in_order()
    {
        await using var session = new ModbusTcpSession(Bus(), Fakes.ExchangeTimeout);
        var probe = new ScanProbeDefinition(ModbusFunction.ReadInputRegisters, 100, 2);

        var evidence = new List<ScanEvidence>();
        // Scans units 1 to 4 inclusive with 20 ms per unit. Silent units still yield evidence, so
        // the list has one entry for each address.
        await foreach (var item in new UnitScanner(session).ScanAsync(1, 4, probe, TimeSpan.FromMilliseconds(20), CancellationToken.None))
        {
            evidence.Add(item);
        }

        Assert.Equal([1, 2, 3, 4], evidence.Select(item => (int)item.UnitId));
        // An exception reply counts as a response, so unit 3 responded even though it refused the
        // read.
        Assert.Equal([false, true, true, false], evidence.Select(item => item.Responded));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, evidence[2].Exception);
        // For a silent unit, the timeout's message is kept as the detail.
        Assert.Equal("No reply.", evidence[0].Detail);
    }

    [Fact]
    public async Task Refused_scan_ranges_and_probes_send_nothing()
    {
        var transport = Bus();
        await using var session = new ModbusTcpSession(transport, Fakes.ExchangeTimeout);
        var scanner = new UnitScanner(session);
        var probe = new ScanProbeDefinition(ModbusFunction.ReadHoldingRegisters, 0, 1);

        // Each scan is enumerated to the end because the argument errors are expected while
        // enumerating, not when ScanAsync is called.
        async Task Drain(IAsyncEnumerable<ScanEvidence> scan) { await foreach (var _ in scan) { } }
        // Refused in turn: unit 0, a start above the end, unit 248, a 5 ms timeout, a probe
        // running past address 65535, a write function as the probe, and a coil count one above
        // the codec's read limit.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(0, 5, probe, TimeSpan.FromMilliseconds(20), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(5, 4, probe, TimeSpan.FromMilliseconds(20), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(1, 248, probe, TimeSpan.FromMilliseconds(20), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(1, 2, probe, TimeSpan.FromMilliseconds(5), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(1, 2,
            new ScanProbeDefinition(ModbusFunction.ReadHoldingRegisters, 65535, 2), TimeSpan.FromMilliseconds(20), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(1, 2,
            new ScanProbeDefinition(ModbusFunction.WriteSingleRegister, 0, 1), TimeSpan.FromMilliseconds(20), default)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Drain(scanner.ScanAsync(1, 2,
            new ScanProbeDefinition(ModbusFunction.ReadCoils, 0, ModbusCodec.MaxReadBits + 1), TimeSpan.FromMilliseconds(20), default)));

        // None of the refused scans put a frame on the transport.
        Assert.Empty(transport.Sent);
    }

    /// <summary>
    /// Records every rate it is asked about and reports a response only for the rate given to the
    /// constructor.
    /// </summary>
    private sealed class FakeProbe(int answeringRate) : IBaudRateProbe
    {
        public List<int> Probed { get; } = new();

        public Task<ScanEvidence> ProbeAsync(int baudRate, CancellationToken cancellationToken)
        {
            Probed.Add(baudRate);
            return Task.FromResult(new ScanEvidence(1, baudRate == answeringRate, null, TimeSpan.Zero, ""));
        }
    }

    [Fact]
    public async Task Baud_rate_scan_probes_each_distinct_rate_once()
    {
        var probe = new FakeProbe(19200);
        var results = new List<(int BaudRate, ScanEvidence Evidence)>();
        // 9600 appears twice but is probed once, and the order in which rates are first seen is
        // kept.
        await foreach (var item in new BaudRateScanner().ScanAsync([9600, 19200, 9600, 38400], probe, CancellationToken.None))
        {
            results.Add(item);
        }

        Assert.Equal([9600, 19200, 38400], probe.Probed);
        Assert.Equal(19200, results.Single(item => item.Evidence.Responded).BaudRate);
    }

    [Fact]
    public async Task Baud_rate_scan_refuses_bad_candidate_lists()
    {
        var probe = new FakeProbe(9600);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(async () =>
        {
            // A list of 33 candidates is refused as a whole, before any probe runs.
            await foreach (var _ in new BaudRateScanner().ScanAsync(Enumerable.Range(1, 33).Select(i => i * 1200).ToArray(), probe, default)) { }
        });
        Assert.Empty(probe.Probed);

        // A rate out of range is found only when reached, after the rates before it were probed.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(async () =>
        {
            await foreach (var _ in new BaudRateScanner().ScanAsync([9600, 100], probe, default)) { }
        });
        Assert.Equal([9600], probe.Probed);
    }
}

public class CsvRecorderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the tests never share a data.csv.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("renvatec-csv").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// The fixed timestamp keeps the written row stable. The last argument maps the UInt16 column
    /// key to the value, which fills the extra columns.
    /// </summary>
    private static DataRecord Row(string pointName, string value) =>
        new(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), "PLC", "Window", 1, 3, 40, pointName, "0x0029", value, "°C", "Good",
            "UInt16", "Abcd", 1, 0, "0029", "", new Dictionary<string, string> { ["UInt16"] = value });

    [Fact]
    public async Task Recorder_writes_a_header_and_one_quoted_line_per_record()
    {
        var path = Path.Combine(_directory, "data.csv");
        await using (var recorder = new CsvDataRecorder(path))
        {
            // The point name holds a comma and quotes, to check that fields are quoted and inner
            // quotes are doubled.
            Assert.True(recorder.TryRecord(Row("Temp, \"A\"", "41")));
            Assert.True(recorder.TryRecord(Row("Temp B", "42")));
        }

        var lines = await File.ReadAllLinesAsync(path, Encoding.UTF8);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Timestamp,Device,Window,SlaveId,FunctionCode,Address,PointName", lines[0]);
        Assert.EndsWith(string.Join(",", DataPointMultiParser.ColumnKeys), lines[0]);
        // Text fields are quoted while slave id, function code and address are not. The timestamp
        // is written in round-trip form.
        Assert.StartsWith("\"2026-01-02T03:04:05.0000000+00:00\",\"PLC\",\"Window\",1,3,40,\"Temp, \"\"A\"\"\",\"0x0029\",\"41\"", lines[1]);
        // Splitting on commas works here only because this row has no embedded comma. Equal counts
        // show the row fills every header column.
        Assert.Equal(lines[0].Split(',').Length, lines[2].Split(',').Length);

        // A second recorder on the same file appends below the same header.
        await using (var again = new CsvDataRecorder(path))
        {
            again.TryRecord(Row("Temp C", "43"));
        }

        // Header plus three rows: the second recorder appended without writing another header.
        Assert.Equal(4, (await File.ReadAllLinesAsync(path)).Length);
    }

    [Fact]
    public async Task A_file_with_an_older_header_is_left_alone()
    {
        var path = Path.Combine(_directory, "data.csv");
        // The existing file's header differs from the current one, and data-v2.csv is taken too,
        // so the recorder is expected to move on to data-v2-2.csv.
        await File.WriteAllTextAsync(path, "Timestamp,Value\n1,2\n");
        File.WriteAllText(Path.Combine(_directory, "data-v2.csv"), "Timestamp,Value\n");

        await using (var recorder = new CsvDataRecorder(path))
        {
            Assert.Equal(Path.Combine(_directory, "data-v2-2.csv"), recorder.Path);
            recorder.TryRecord(Row("Temp", "41"));
        }

        Assert.Equal("Timestamp,Value\n1,2\n", await File.ReadAllTextAsync(path));
        // The new file holds its own header and the one row.
        Assert.Equal(2, (await File.ReadAllLinesAsync(Path.Combine(_directory, "data-v2-2.csv"))).Length);
    }

    [Fact]
    public async Task A_write_failure_is_kept_and_refuses_later_rows()
    {
        // A plain file sits where a folder is needed, so data.csv cannot be created beneath it.
        var blocker = Path.Combine(_directory, "not-a-folder");
        await File.WriteAllTextAsync(blocker, "");
        var recorder = new CsvDataRecorder(Path.Combine(blocker, "data.csv"));
        await recorder.DisposeAsync();

        // The error is kept on the recorder rather than thrown from construction or disposal, and
        // later rows return false.
        Assert.NotNull(recorder.Failure);
        Assert.False(recorder.TryRecord(Row("Temp", "41")));
    }
}
