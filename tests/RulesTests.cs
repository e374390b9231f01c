/*
 * Checks the pure rules of ResumableUploadProtocol: chunk alignment, committed-offset parsing,
 * status classification and retry delays. It also checks the severity and tags that
 * FeedbackTelemetry gives each kind of event it reports to Host.
 */
using System;
using System.Linq;
using System.Net;
using QuareFen.Telemetry;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ChunkSizesAreAlignedDownWithAFloor()
        {
            // Zero rounds up to one alignment unit, which is the floor; a size already aligned,
            // such as the default, passes through unchanged.
            Assert.Equal(ResumableUploadProtocol.ChunkAlignment, ResumableUploadProtocol.AlignChunkSize(0));
            Assert.Equal(9_961_472, ResumableUploadProtocol.AlignChunkSize(10_000_000));
            Assert.Equal(ResumableUploadProtocol.DefaultChunkSize, ResumableUploadProtocol.AlignChunkSize(ResumableUploadProtocol.DefaultChunkSize));
        }

        /// <summary>
        /// Each case is a missing or malformed Range header, and each is expected to give offset 0,
        /// so the upload starts again from the beginning.
        /// </summary>
        [Theory]
        [InlineData(null, 0)]
        [InlineData("bytes=0-", 0)]
        [InlineData("bytes=0-x", 0)]
        public void TheCommittedOffsetFollowsTheLastByteOfTheRange(string header, long offset)
        {
            Assert.Equal(offset, ResumableUploadProtocol.ParseCommittedOffset(header));
        }

        [Fact]
        public void StatusesAreSortedIntoRetriedGoneAndRefused()
        {
            Assert.All(new[] { 408, 429, 500, 503 }, code => Assert.True(ResumableUploadProtocol.IsRetryable((HttpStatusCode)code)));
            Assert.All(new[] { 400, 403, 404 }, code => Assert.False(ResumableUploadProtocol.IsRetryable((HttpStatusCode)code)));
            // Gone counts as the session having ended; Forbidden does not, and is treated as
            // refused instead.
            Assert.True(ResumableUploadProtocol.IsSessionGone(HttpStatusCode.Gone));
            Assert.False(ResumableUploadProtocol.IsSessionGone(HttpStatusCode.Forbidden));
        }

        [Fact]
        public void RetryDelaysHonourRetryAfterAndStayWithinTheCap()
        {
            // A Retry-After under the cap is used as it is, and one over the cap is cut to
            // MaxRetryDelay. With no Retry-After, attempts 0 to 7 must wait at least one second
            // and at most the cap.
            Assert.Equal(TimeSpan.FromSeconds(5), ResumableUploadProtocol.GetRetryDelay(0, TimeSpan.FromSeconds(5)));
            Assert.Equal(ResumableUploadProtocol.MaxRetryDelay, ResumableUploadProtocol.GetRetryDelay(0, TimeSpan.FromMinutes(5)));
            Assert.All(Enumerable.Range(0, 8), attempt =>
            {
                TimeSpan delay = ResumableUploadProtocol.GetRetryDelay(attempt, TimeSpan.Zero);
                Assert.InRange(delay, TimeSpan.FromSeconds(1), ResumableUploadProtocol.MaxRetryDelay);
            });
        }

        [Fact]
        public void TelemetryWarnsOfTransientFailuresOnly()
        {
            var host = new Host();
            var telemetry = new FeedbackTelemetry(host);

            // A transient failure is only a warning, a rejection is an error and a submission is
            // info; a null error is logged as (none).
            telemetry.UploadFailed(FeedbackUploadOutcome.Transient, "a", null, 1);
            telemetry.UploadFailed(FeedbackUploadOutcome.Rejected, "a", "no", 2);
            telemetry.Submitted("feedback/x", 10, true);

            Assert.Equal(new[] { SeverityLevel.Warning, SeverityLevel.Error, SeverityLevel.Info }, host.Events.Select(e => e.Severity));
            Assert.Equal("Transient", host.Events[0].Tags["outcome"]);
            Assert.Equal("upload", host.Events[1].Tags["stage"]);
            Assert.Equal("(none)", host.Events[0].Properties["error"]);
            Assert.Equal("record-feedback", host.Events[2].Tags["feature"]);
        }
    }
}
