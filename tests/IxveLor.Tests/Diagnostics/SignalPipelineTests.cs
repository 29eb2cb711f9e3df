/*
 * Drives the signal pipeline end to end against a loopback HTTP server. Failures recorded through
 * the funnel or logged as errors are queued by a process-wide sink, and a dispatcher then posts
 * each queued envelope and removes it once sent. Unreadable files and envelopes rejected in two
 * passes are moved to quarantine, with a reason file. Each test instance gets its own queue
 * directory and server, and Dispose shuts both down.
 */
using System.Collections.Concurrent;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Diagnostics;
using IxveLor.Infrastructure.Logging;
using IxveLor.Tests.ApiClient;
using Xunit;

namespace IxveLor.Tests.Diagnostics;

/// <summary>The sink is process-wide, so these run alone.</summary>
[CollectionDefinition(nameof(SignalSinkCollection), DisableParallelization = true)]
public sealed class SignalSinkCollection
{
}

/// <summary>
/// Joins the non-parallel collection because the tests install and remove the process-wide sink.
/// </summary>
[Collection(nameof(SignalSinkCollection))]
public sealed class SignalPipelineTests : IDisposable
{
    /// <summary>
    /// Every request body the fake server receives, so a test can count posts and inspect what was
    /// sent.
    /// </summary>
    private readonly ConcurrentQueue<string> _posts = new();
    private readonly LoopbackApi _server;
    private readonly IxveLorApiClient _api;
    private readonly SignalQueue _queue = new(Path.Combine(TestDataDirectory.Root, "signals-" + Guid.NewGuid().ToString("N")));

    public SignalPipelineTests()
    {
        // Bodies containing reject-me get a 400, and all others get a 201.
        _server = new LoopbackApi().On("POST " + SignalDispatcher.Endpoint, (_, body) =>
        {
            _posts.Enqueue(body);
            return body.Contains("reject-me") ? (400, "{\"code\":\"INVALID\"}") : (201, "{\"success\":true}");
        });
        _api = new IxveLorApiClient(new ApiClientConfiguration { BaseUrl = _server.BaseUrl, TimeoutSeconds = 10 });
        // Access and refresh tokens valid for an hour, so the client has tokens to send.
        _api.SetTokens("access", "refresh", DateTime.UtcNow.AddHours(1));
    }

    /// <summary>
    /// Builds a dispatcher over the shared queue, with a fixed client address for the transport.
    /// </summary>
    private SignalDispatcher Dispatcher() => new(_queue, new ApiSignalTransport(_api, () => "127.0.0.1"));

    [Fact]
    public async Task A_recorded_failure_is_queued_and_sent_once_with_its_repeat_folded_in()
    {
        SignalSink.Install(new SignalSink(_queue, new SignalContext()));
        try
        {
            // The same failure twice from one call site: one fingerprint, one envelope counting two.
            for (var i = 0; i < 2; i++)
            {
                // Both calls return an exception thrown from the same place in Thrown, so they
                // share one fingerprint.
                Assert.Equal(FailureFunnel.Outcome.Failure, FailureFunnel.Record(Thrown()));
            }

            // The funnel's own log line stays out of the signal path.
            await FailureFunnel.LastBackgroundWrite!;
        }
        finally
        {
            // Uninstalling in finally keeps a failed assertion from leaving the sink capturing
            // later tests.
            SignalSink.Uninstall();
        }

        var queued = Assert.Single(_queue.Enumerate());
        Assert.Equal(2, _queue.Read(queued)!.Occurrences);

        using var dispatcher = Dispatcher();
        await dispatcher.FlushAsync();
        // The second flush finds the queue empty, so a single post proves nothing is sent twice.
        await dispatcher.FlushAsync();

        var body = Assert.Single(_posts);
        Assert.Contains("logged-error", body);
        Assert.Contains("InvalidOperationException", body);
        Assert.Empty(_queue.Enumerate());
        Assert.Equal(1, dispatcher.Delivered);
    }

    [Fact]
    public void An_error_logged_outside_a_suppression_scope_becomes_a_signal()
    {
        var logger = LoggerFactory.Default.CreateLogger("Bell");
        SignalSink.Install(new SignalSink(_queue, new SignalContext()));
        try
        {
            logger.Error("refresh failed", Thrown());
            // Inside the suppression scope the logged error does not reach the sink, so one
            // envelope with one occurrence remains.
            using (SignalFunnels.SuppressLoggerFunnel())
            {
                logger.Error("already reported", Thrown());
            }
        }
        finally
        {
            SignalSink.Uninstall();
        }

        var envelope = _queue.Read(Assert.Single(_queue.Enumerate()))!;
        Assert.Equal((SignalSources.Logger, 1), (envelope.Source, envelope.Occurrences));
    }

    [Fact]
    public async Task An_unreadable_queue_file_is_quarantined_with_its_reason_and_never_sent()
    {
        var good = _queue.Write(new SignalEnvelope { Summary = "kept", OccurredAtUtc = DateTime.UtcNow })!;
        var bad = Path.Combine(Path.GetDirectoryName(good)!, "00000000T000000-broken.json");
        File.WriteAllText(bad, "{ not json");

        using var dispatcher = Dispatcher();
        // One flush sends the good envelope and moves the broken file aside instead of posting it.
        await dispatcher.FlushAsync();

        Assert.Contains("kept", Assert.Single(_posts));
        Assert.Empty(_queue.Enumerate());
        var parked = Path.Combine(_queue.QuarantineDirectory, Path.GetFileName(bad));
        Assert.Equal("{ not json", File.ReadAllText(parked));
        // The reason is kept in a sibling file named after the parked one.
        Assert.StartsWith("unreadable", File.ReadAllText(parked + ".reason.txt"));
    }

    [Fact]
    public async Task An_envelope_rejected_in_two_passes_ten_minutes_apart_is_quarantined_and_reported()
    {
        var rejected = _queue.Write(new SignalEnvelope { Summary = "reject-me", OccurredAtUtc = DateTime.UtcNow.AddSeconds(-1) })!;
        var notices = new SignalQueue(Path.Combine(TestDataDirectory.Root, "notices-" + Guid.NewGuid().ToString("N")));
        var sink = new SignalSink(notices, new SignalContext());
        var now = DateTime.UtcNow;
        // The dispatcher clock advances 11 minutes between passes, more than the ten-minute gap
        // the rule needs.
        for (var pass = 0; pass < 2; pass++, now += TimeSpan.FromMinutes(11))
        {
            // A rejection counts only in a pass where another envelope gets through.
            _queue.Write(new SignalEnvelope { Summary = "fine " + pass, OccurredAtUtc = DateTime.UtcNow });
            // Copies the pass time so the clock lambda does not read the shared variable that the
            // loop advances.
            var at = now;
            // The quarantine notice goes through this sink into a separate queue, so it cannot mix
            // with the envelopes under test.
            using var dispatcher = new SignalDispatcher(_queue, new ApiSignalTransport(_api, () => "127.0.0.1"), () => sink, () => at);
            await dispatcher.FlushAsync();
        }

        Assert.Empty(_queue.Enumerate());
        var parked = Path.Combine(_queue.QuarantineDirectory, Path.GetFileName(rejected));
        // The reason records the status code and the number of rejections.
        Assert.Equal("http_400_x2", File.ReadAllText(parked + ".reason.txt").Trim());
        var notice = notices.Read(Assert.Single(notices.Enumerate()))!;
        Assert.Equal(("signal-quarantine", SignalSeverities.Warning), (notice.ErrorCode, notice.Severity));
        Assert.EndsWith("failures: 2", notice.Summary);
    }

    /// <summary>
    /// Actually throws, so the exception carries a stack trace, as a real failure would.
    /// </summary>
    private static Exception Thrown()
    {
        try
        {
            throw new InvalidOperationException("boom");
        }
        catch (InvalidOperationException ex)
        {
            return ex;
        }
    }

    public void Dispose()
    {
        _api.Dispose();
        _server.Dispose();
    }
}
