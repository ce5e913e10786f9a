using System.Net;
using Zenrerio.Client.Cloud;

namespace Zenrerio.Cloud.Tests;

public sealed class ModelStreamTests
{
    [Fact]
    public async Task TaskStreamEventsAreParsedFromTheSseBody()
    {
        // This covers a comment line, a data field split over two lines, an event with no data,
        // and a last event with no closing blank line.
        const string body =
            ": keep-alive\n\n" +
            "id: 1\nevent: tool_call.created\ndata: {\"event_seq\":1,\"response_id\":\"resp_1\",\n" +
            "data: \"context_version\":2,\"payload\":{\"tool_call\":{\"id\":\"call_1\"}}}\n\n" +
            "event: ignored-without-data\n\n" +
            "id: 7\ndata: {\"event_type\":\"response.completed\",\"cloud_state_version\":4}";
        var cloud = new FakeCloud((_, _) => FakeCloud.Sse(body));
        using var stream = new ZenrerioModelStreamClient(cloud.Client());
        var events = new List<ModelStreamEvent>();
        await foreach (var item in stream.StreamCloudAgentTaskAsync("task 1", lastEventId: 0))
        {
            events.Add(item);
        }

        // The task id is escaped in the path, so "task 1" becomes "task%201".
        Assert.Equal(("GET", "/v1/tasks/task%201/stream"), (cloud.Requests[0].Method, cloud.Requests[0].PathAndQuery));
        Assert.Equal(2, events.Count);
        Assert.Equal(("tool_call.created", 1L, "resp_1", 2), (events[0].EventType, events[0].EventSequence, events[0].ResponseId, events[0].ContextVersion));
        Assert.Equal("call_1", events[0].Payload.GetProperty("tool_call").GetProperty("id").GetString());
        // The second event has no sequence in its data, so its sequence 7 comes from the "id:"
        // line and its type from "event_type".
        Assert.Equal(("response.completed", 7L, 4L), (events[1].EventType, events[1].EventSequence, events[1].CloudStateVersion));
    }

    /// <summary>
    /// The three bodies are an event over the size bound, a data value that is an array rather than
    /// an object, and a data value that is not JSON.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("data: [1]\n\n")]
    [InlineData("data: {not json\n\n")]
    public async Task OversizedOrInvalidEventIsRefused(string? body)
    {
        // Null stands for one event of two data lines that together pass 2 Mi characters.
        body ??= "data: {\"text\":\"" + new string('x', 1024 * 1024) + "\ndata: " + new string('x', 1024 * 1024) + "\"}\n\n";
        var cloud = new FakeCloud((_, _) => FakeCloud.Sse(body));
        using var stream = new ZenrerioModelStreamClient(cloud.Client());
        await Assert.ThrowsAsync<InvalidDataException>(async () =>
        {
            await foreach (var _ in stream.StreamCloudAgentTaskAsync("task_1")) { }
        });
    }

    [Fact]
    public async Task SilentStreamTimesOutAndFailedStreamCarriesStatus()
    {
        // The body never yields a byte, so only the idle timeout can end the read.
        var silent = new FakeCloud((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new NeverEndingStream()) });
        // The timeout is short so that the test ends quickly.
        using (var stream = new ZenrerioModelStreamClient(silent.Client(), TimeSpan.FromMilliseconds(200)))
        {
            await Assert.ThrowsAsync<TimeoutException>(async () =>
            {
                await foreach (var _ in stream.StreamCloudAgentTaskAsync("task_1")) { }
            });
        }

        // A 503 must surface as a cloud exception flagged retryable, not as a stream error.
        var refused = new FakeCloud((_, _) => FakeCloud.Json("""{"detail":"busy"}""", HttpStatusCode.ServiceUnavailable));
        using var refusedStream = new ZenrerioModelStreamClient(refused.Client());
        var error = await Assert.ThrowsAsync<ZenrerioCloudException>(async () =>
        {
            await foreach (var _ in refusedStream.StreamCloudAgentTaskAsync("task_1")) { }
        });
        Assert.True(error.Retryable);
    }

    /// <summary>
    /// A body that waits until it is cancelled; the sync Read throws, so only the async path can be
    /// used.
    /// </summary>
    private sealed class NeverEndingStream : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Task.Delay with an infinite timeout ends only by throwing on cancellation, so the
            // return below is never reached.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
