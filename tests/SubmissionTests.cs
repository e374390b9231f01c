using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Localization.Resources;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class SubmissionTests
    {
        [Fact]
        public async Task SubmitDeliversTheRecordingTheDescriptionAndTheDocumentToOneFolder()
        {
            // Uploaded objects are read back from this folder joined with the objectName from the
            // event.
            string received = StandIn.Folder;
            var (root, video, document) = StandIn.Recording(300 * 1024);
            var host = new Host();
            var service = host.CreateService(root);
            var reachedEnd = new TaskCompletionSource();

            service.UseDocumentFrom(document);
            Assert.True(service.CanIncludeDocument);
            Assert.Equal("plan.docx", service.DocumentName);
            string copy = await service.CreateDocumentCopyAsync(video, CancellationToken.None);
            // The reply address is passed with surrounding spaces; the description is expected to
            // hold it trimmed, on its own line.
            var submission = new FeedbackSubmission(video, TimeSpan.FromSeconds(42), FeedbackEntryPoints.SendFeedbackMenu, true, " me@example.com ", document, copy);
            // Progress<T> posts its callbacks rather than running them inline. The final Sending
            // step is therefore awaited below through reachedEnd, with a ten-second limit, instead
            // of being checked as soon as SubmitAsync returns.
            var result = await service.SubmitAsync(submission, new Progress<FeedbackProgress>(step =>
            {
                if (step.Fraction >= 1 && step.Text == SharedStrings.RecordFeedbackSending)
                {
                    reachedEnd.TrySetResult();
                }
            }), CancellationToken.None);

            Assert.True(result.IsCompleted);
            Assert.Empty(typeof(GoogleCloudUploadSessionProvider).Assembly.GetManifestResourceNames());
            await reachedEnd.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var submitted = Assert.Single(host.Events);
            Assert.Equal("Feedback submitted", submitted.Name);
            Assert.Equal(true, submitted.Properties["includedDocument"]);
            string folder = Path.Combine(received, (string)submitted.Properties["objectName"]);
            Assert.Matches(@"feedback/\d{8}/\d{6}Z-tests-[0-9a-f]{32}$", folder);
            Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(Path.Combine(folder, "recording.mp4")));
            Assert.Equal(File.ReadAllText(document), File.ReadAllText(Path.Combine(folder, "plan.docx")));
            string description = File.ReadAllText(Path.Combine(folder, "feedback.txt"));
            Assert.Contains("Reply to: me@example.com" + Environment.NewLine, description);
            Assert.Contains("Document: plan.docx", description);
            // 42 seconds is expected to read as 00:42, and the entry point as its hyphenated name.
            Assert.Contains("Recording length: 00:42", description);
            Assert.Contains("Entry point: send-feedback-menu", description);
        }

        [Fact]
        public async Task RetryDeliversWhatAFailedAttemptLeftOutstanding()
        {
            string received = StandIn.Folder;
            var (root, video, _) = StandIn.Recording(1000);
            var host = new Host();
            var service = host.CreateService(root);
            // The static hook makes the next send fail once and is expected to be cleared by it,
            // so the retry runs normally. Being static, it is shared with any other test that
            // reads it.
            FeedbackTestHooks.FailSending = true;

            var failed = await service.SubmitAsync(new FeedbackSubmission(video, TimeSpan.FromSeconds(1), null, false, null, null), null, CancellationToken.None);

            Assert.Equal(FeedbackUploadOutcome.Transient, failed.Outcome);
            Assert.False(FeedbackTestHooks.FailSending);

            var retried = await service.RetryAsync(null, CancellationToken.None);

            Assert.True(retried.IsCompleted);
            // Only one event is recorded, and its objectName locates the folder where the retried
            // recording and the description file are expected.
            string folder = Path.Combine(received, (string)Assert.Single(host.Events).Properties["objectName"]);
            Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(Path.Combine(folder, "recording.mp4")));
            Assert.True(File.Exists(Path.Combine(folder, "feedback.txt")));
        }
    }
}
