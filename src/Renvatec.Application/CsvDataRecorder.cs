/*
 * Appends data records to a CSV file through a bounded in-memory channel. Any number of callers
 * hand records to TryRecord, and a single background loop started by the constructor formats them
 * and writes them in flushed batches. The target path is chosen once at construction: a file is
 * appended to only when it is missing, empty or already starts with exactly this header, and
 * otherwise a -v2 sibling is used. An error in the loop ends it and is kept in Failure, which also
 * stops further recording. DisposeAsync completes the channel and waits for the queued records to
 * be written.
 */
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class CsvDataRecorder : IAsyncDisposable
{
    /// <summary>
    /// Fixed extra columns come first, then one column per parser key. The writer appends values in
    /// this same order, so reordering either list puts data under the wrong heading.
    /// </summary>
    private static readonly string[] AdditionalColumns = new[] { "SchemaVersion", "ParseType", "ByteOrder", "Scale", "Offset", "RawRegisters", "BitValue" }
        .Concat(DataPointMultiParser.ColumnKeys)
        .ToArray();
    /// <summary>
    /// An existing file's first line is compared verbatim with this string, so any change to names
    /// or order makes later runs pick a new file instead of appending.
    /// </summary>
    private static readonly string Header = string.Join(",", new[] { "Timestamp", "Device", "Window", "SlaveId", "FunctionCode", "Address", "PointName", "RawValue", "DisplayValue", "Unit", "Quality" }
        .Concat(AdditionalColumns));

    /// <summary>
    /// Holds up to 10,000 pending records. When it is full, the new write is discarded rather than
    /// awaited, so producers never block on disk speed. Only the write loop reads.
    /// </summary>
    private readonly Channel<DataRecord> _channel = Channel.CreateBounded<DataRecord>(new BoundedChannelOptions(10_000)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true,
        SingleWriter = false
    });
    private readonly Task _writerTask;

    public CsvDataRecorder(string path)
    {
        Path = ResolveCompatiblePath(System.IO.Path.GetFullPath(path));
        // The loop starts immediately and runs until DisposeAsync completes the channel or an
        // exception occurs.
        _writerTask = WriteLoopAsync(Path);
    }

    public string Path { get; }
    public Exception? Failure { get; private set; }

    public bool TryRecord(DataRecord record) => Failure is null && _channel.Writer.TryWrite(record);

    private async Task WriteLoopAsync(string path)
    {
        try
        {
            // This is checked before opening, because Append creates a missing file. The header
            // goes only into a new or empty file, matching ResolveCompatiblePath.
            var hasExistingContent = File.Exists(path) && new FileInfo(path).Length > 0;
            await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // StreamWriter emits the UTF-8 byte order mark only when the stream is at position
            // zero, so appending to existing content adds none in the middle of the file.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
            if (!hasExistingContent)
            {
                await writer.WriteLineAsync(Header);
                await writer.FlushAsync();
            }

            // This returns false only after the channel is completed and drained, which lets
            // disposal end the loop after the last batch.
            while (await _channel.Reader.WaitToReadAsync())
            {
                var batchSize = 0;
                // At most 512 records are written between flushes, so a busy channel still reaches
                // disk regularly.
                while (batchSize < 512 && _channel.Reader.TryRead(out var record))
                {
                    // Numeric columns stay unquoted and culture-invariant, and text goes through
                    // Csv. The literal 2 fills the SchemaVersion column, and a missing Scale or
                    // Offset becomes an empty field. G17 keeps enough digits for a double to
                    // round-trip.
                    var columns = new List<string>
                    {
                        Csv(record.Timestamp.ToString("O", CultureInfo.InvariantCulture)),
                        Csv(record.Device),
                        Csv(record.Window),
                        record.UnitId.ToString(CultureInfo.InvariantCulture),
                        record.FunctionCode.ToString(CultureInfo.InvariantCulture),
                        record.Address.ToString(CultureInfo.InvariantCulture),
                        Csv(record.PointName),
                        Csv(record.RawValue),
                        Csv(record.DisplayValue),
                        Csv(record.Unit),
                        Csv(record.Quality),
                        "2",
                        Csv(record.ParseType),
                        Csv(record.ByteOrder),
                        record.Scale?.ToString("G17", CultureInfo.InvariantCulture) ?? "",
                        record.Offset?.ToString("G17", CultureInfo.InvariantCulture) ?? "",
                        Csv(record.RawRegisters),
                        Csv(record.BitValue)
                    };
                    // A key absent from ParsedValues, or a null ParsedValues, gives an empty
                    // quoted field, so each row keeps the header's column count.
                    foreach (var key in DataPointMultiParser.ColumnKeys)
                        columns.Add(Csv(record.ParsedValues?.GetValueOrDefault(key) ?? ""));
                    await writer.WriteLineAsync(string.Join(",", columns));
                    batchSize++;
                }

                await writer.FlushAsync();
            }
        }
        catch (Exception exception)
        {
            // Any I/O or formatting error ends the loop. The exception is stored rather than
            // thrown, so DisposeAsync completes normally and TryRecord refuses new records.
            Failure = exception;
        }
    }

    /// <summary>
    /// Every value is quoted and inner quotes are doubled, e.g. a"b becomes "a""b", so commas and
    /// line breaks inside a value stay in one field.
    /// </summary>
    private static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";

    private static string ResolveCompatiblePath(string requestedPath)
    {
        // A missing or empty file can take the header directly.
        if (!File.Exists(requestedPath) || new FileInfo(requestedPath).Length == 0)
            return requestedPath;

        string firstLine;
        // BOM detection keeps a leading byte order mark out of firstLine, so the comparison sees
        // only the text.
        using (var reader = new StreamReader(requestedPath, Encoding.UTF8, true))
            firstLine = reader.ReadLine() ?? string.Empty;
        if (string.Equals(firstLine, Header, StringComparison.Ordinal))
            return requestedPath;

        var directory = System.IO.Path.GetDirectoryName(requestedPath)!;
        var stem = System.IO.Path.GetFileNameWithoutExtension(requestedPath);
        var extension = System.IO.Path.GetExtension(requestedPath);
        var candidate = System.IO.Path.Combine(directory, $"{stem}-v2{extension}");
        var suffix = 2;
        // Example: data.csv gives data-v2.csv, then data-v2-2.csv, data-v2-3.csv if those exist
        // with another header; an earlier run's file with this header is reused.
        while (File.Exists(candidate) && new FileInfo(candidate).Length > 0
            && !string.Equals(File.ReadLines(candidate).FirstOrDefault(), Header, StringComparison.Ordinal))
            candidate = System.IO.Path.Combine(directory, $"{stem}-v2-{suffix++}{extension}");
        return candidate;
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets the loop drain what is already queued and exit, and awaiting
        // the task waits for that final flush.
        _channel.Writer.TryComplete();
        await _writerTask.ConfigureAwait(false);
    }
}
