/*
 * Integration tests run ProductTelemetryService against a LoopbackHttpServer, and each test class
 * instance gets its own temporary storage directory. They check which events reach the events
 * endpoint, when the queue and session files exist, and how the remote configuration and upload
 * status codes decide what stays queued. The Uploaded helper parses every events POST body and
 * flattens its "events" arrays into one list.
 */
using System.Text.Json;
using Renvatec.Infrastructure;

namespace Renvatec.Tests;

public class TelemetryTests : IDisposable
{
    /// <summary>
    /// Config reply with sample rate 1 and an empty disabledEvents list, so no event is dropped by
    /// sampling or by the disabled list.
    /// </summary>
    private const string EnabledConfig = """{"enabled":true,"sampleRate":1,"batchSize":100,"disabledEvents":[],"configTtlSeconds":3600}""";
    /// <summary>
    /// A fresh directory per instance keeps queue and session files from leaking between tests, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("renvatec-telemetry").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string QueuePath => Path.Combine(_directory, "telemetry-events.jsonl");

    /// <summary>
    /// The version "1.2.3" given here is expected to appear in the config query string.
    /// </summary>
    private ProductTelemetryService Service(LoopbackHttpServer server) =>
        new(LoopbackHttpServer.Client(), new TelemetryOptions(server.BaseUri, _directory, "1.2.3", "test", TimeSpan.FromHours(1)));

    /// <summary>
    /// Every event name the server received, in upload order.
    /// </summary>
    private static List<string> Uploaded(LoopbackHttpServer server, string property = "eventName") =>
        server.Requests.Where(request => request.Path == "/v1/telemetry/events")
            .SelectMany(request => JsonDocument.Parse(request.Body).RootElement.GetProperty("events").EnumerateArray())
            .Select(item => item.GetProperty(property).ToString())
            .ToList();

    [Fact]
    public async Task A_session_uploads_its_events_with_only_safe_properties()
    {
        await using var server = new LoopbackHttpServer((path, _) => (200, path.StartsWith("/v1/telemetry/config") ? EnabledConfig : "{}"));
        await using var telemetry = Service(server);

        await telemetry.StartSessionAsync();
        // Of these three calls only the first is expected upstream: the Host_Name one and the
        // unlisted name show up neither in the upload list nor in the final count of 1.
        telemetry.Track("read_once.completed", new Dictionary<string, object?> { ["result"] = "success", ["durationBucket"] = "lt_1s" });
        telemetry.Track("read_once.completed", new Dictionary<string, object?> { ["Host_Name"] = "plc-7" });
        telemetry.Track("unlisted.event");
        await telemetry.FlushAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["session.started", "read_once.completed"], Uploaded(server));
        // A successful flush leaves no queue file behind.
        Assert.False(File.Exists(QueuePath));

        await telemetry.EndSessionAsync("Window_Closed");
        // Tracking after the session has ended must not produce another upload.
        telemetry.Track("write.completed");

        Assert.Equal(["session.started", "read_once.completed", "session.ended"], Uploaded(server));
        var ended = server.Requests.Last().Body;
        // The exit reason is expected in lower case.
        Assert.Contains("\"exitReason\":\"window_closed\"", ended);
        Assert.Contains("{\"eventName\":\"read_once.completed\",\"count\":1}", ended);
        Assert.StartsWith("/v1/telemetry/config?appVersion=1.2.3", server.Requests[0].Path);
        // A clean end removes the session file, which is what the abandoned-session test depends
        // on.
        Assert.False(File.Exists(Path.Combine(_directory, "telemetry-session.json")));
    }

    [Fact]
    public async Task A_session_that_never_ended_is_reported_abandoned_at_the_next_start()
    {
        await using var server = new LoopbackHttpServer((path, _) => (200, path.StartsWith("/v1/telemetry/config") ? EnabledConfig : "{}"));
        // Disposing without EndSessionAsync leaves the session unfinished, as a crash would.
        await using (var crashed = Service(server))
        {
            await crashed.StartSessionAsync();
        }

        await using var next = Service(server);
        await next.StartSessionAsync();
        await next.FlushAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(["session.started", "session.abandoned", "session.started"], Uploaded(server));
        var sessions = Uploaded(server, "sessionId");
        // The abandoned report carries the earlier session's id, not the new one's.
        Assert.Equal(sessions[0], sessions[1]);
        Assert.NotEqual(sessions[0], sessions[2]);
    }

    [Fact]
    public async Task Remote_configuration_and_upload_refusals_decide_what_stays_queued()
    {
        // With a 503 from the events endpoint the queue file survives the flush, while a 400
        // clears it.
        var eventsStatus = 503;
        var config = EnabledConfig;
        await using var server = new LoopbackHttpServer((path, _) =>
            path.StartsWith("/v1/telemetry/config") ? (200, config) : (eventsStatus, "{}"));
        await using (var telemetry = Service(server))
        {
            await telemetry.StartSessionAsync();
            await telemetry.FlushAsync(TimeSpan.FromSeconds(5));
            Assert.True(File.Exists(QueuePath));

            eventsStatus = 400;
            await telemetry.FlushAsync(TimeSpan.FromSeconds(5));
            Assert.False(File.Exists(QueuePath));
        }

        // Disabling the config in a new service should clear the queue at flush without any new
        // upload.
        config = EnabledConfig.Replace("\"enabled\":true", "\"enabled\":false");
        await using var disabled = Service(server);
        await disabled.StartSessionAsync();
        Assert.True(File.Exists(QueuePath));
        var uploads = server.Requests.Count(request => request.Path == "/v1/telemetry/events");

        await disabled.FlushAsync(TimeSpan.FromSeconds(5));
        disabled.Track("write.completed");

        Assert.False(File.Exists(QueuePath));
        Assert.Equal(uploads, server.Requests.Count(request => request.Path == "/v1/telemetry/events"));
    }
}
