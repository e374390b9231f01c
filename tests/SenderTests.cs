/*
 * Runs FeedbackSender against one in-memory Storage that both opens sessions and performs uploads,
 * following a two-file send through three retries. Queued outcomes decide how each upload ends.
 * The recorded sessions and uploads show which files are sent again, when a kept session is
 * resumed and when a fresh session replaces an expired one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class SenderTests
    {
        [Fact]
        public async Task RetrySendsOnlyWhatIsOutstandingResumingAKeptSessionAndReplacingAnExpiredOne()
        {
            var (_, video, document) = StandIn.Recording(10);
            var storage = new Storage();
            // The app name is expected in the folder with its space and slash turned into hyphens,
            // after a date, a Z-suffixed time and 32 hex digits.
            var sender = new FeedbackSender(storage, storage, new Host(), new FeedbackTelemetry(new Host()), "My App/2");
            // The recording completes and the document fails transiently, so the first send is
            // Transient. The first retry resumes session-2 and meets SessionExpired, and the
            // second opens session-3 and completes. The third finds nothing left, makes no upload
            // and reports Transient.
            storage.Outcomes.Enqueue(FeedbackUploadOutcome.Completed);
            storage.Outcomes.Enqueue(FeedbackUploadOutcome.Transient);

            var first = await sender.SendAsync(new[] { new FeedbackFile(video, "recording.mp4"), new FeedbackFile(document, "plan.docx") }, null, CancellationToken.None);
            storage.Outcomes.Enqueue(FeedbackUploadOutcome.SessionExpired);
            var second = await sender.RetryAsync(null, CancellationToken.None);
            var third = await sender.RetryAsync(null, CancellationToken.None);
            var fourth = await sender.RetryAsync(null, CancellationToken.None);

            Assert.Matches(@"^feedback/\d{8}/\d{6}Z-My-App-2-[0-9a-f]{32}$", sender.Folder);
            Assert.Equal(new[] { sender.Folder + "/recording.mp4", sender.Folder + "/plan.docx", sender.Folder + "/plan.docx" }, storage.Sessions);
            Assert.Equal(
                new[] { ("session-1", video, false), ("session-2", document, false), ("session-2", document, true), ("session-3", document, false) },
                storage.Uploads);
            Assert.Equal(new[] { FeedbackUploadOutcome.Transient, FeedbackUploadOutcome.SessionExpired, FeedbackUploadOutcome.Completed, FeedbackUploadOutcome.Transient }, new[] { first, second, third, fourth }.Select(r => r.Outcome));
            Assert.Equal("There is nothing to send again.", fourth.Error);
        }

        /// <summary>Sessions and uploads as the test supplies them: every upload ends as queued, else completes.</summary>
        private sealed class Storage : IUploadSessionProvider, IFeedbackUploader
        {
            public List<string> Sessions { get; } = new();

            public List<(string, string, bool)> Uploads { get; } = new();

            public Queue<FeedbackUploadOutcome> Outcomes { get; } = new();

            public Task<string> CreateSessionAsync(string objectName, CancellationToken token)
            {
                Sessions.Add(objectName);
                // Session names count up from session-1 in creation order, which lets the test
                // tell a resumed session from a replaced one.
                return Task.FromResult("session-" + Sessions.Count);
            }

            public Task<FeedbackUploadResult> UploadAsync(string sessionUri, string filePath, bool resuming, IProgress<long> bytesSent, CancellationToken token)
            {
                Uploads.Add((sessionUri, filePath, resuming));
                // With nothing queued an upload completes with 10 bytes; a failure carries its
                // outcome name as the error text.
                var outcome = Outcomes.Count > 0 ? Outcomes.Dequeue() : FeedbackUploadOutcome.Completed;
                return Task.FromResult(outcome == FeedbackUploadOutcome.Completed ? FeedbackUploadResult.Completed(10) : FeedbackUploadResult.Failed(outcome, 0, outcome.ToString()));
            }
        }
    }
}
