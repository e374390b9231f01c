using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nito.AsyncEx;
using QuareFen.Localization.Resources;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class CoordinatorTests
    {
        [Fact]
        public void SendsInTheBackgroundRefusesASecondStartAndCancelsAndRetriesOnRequest()
        {
            string received = StandIn.Folder;
            AsyncContext.Run(async () =>
            {
                var (root, video, _) = StandIn.Recording(1000);
                var host = new Host();
                var coordinator = new FeedbackUploadCoordinator(() => host.CreateService(root), host);
                var submission = new FeedbackSubmission(video, TimeSpan.FromSeconds(3), FeedbackEntryPoints.ThumbsDown, false, null, null);
                var texts = new List<string>();
                var finished = new TaskCompletionSource<FeedbackUploadFinishedEventArgs>();
                coordinator.ProgressChanged += (_, _) => texts.Add(coordinator.StatusText);
                coordinator.Finished += (_, e) => finished.SetResult(e);

                // Start answers true and the coordinator reports sending at once, while a second
                // Start during that send answers false.
                Assert.True(coordinator.Start(submission));
                Assert.True(coordinator.IsSending);
                Assert.False(coordinator.Start(submission));
                var delivered = await finished.Task;
                // The checks of State, StatusText and Progress below run after this pause, not as
                // soon as Finished fires.
                await Task.Delay(200);

                Assert.Equal(FeedbackUploadFinish.Delivered, delivered.Finish);
                Assert.Same(submission, delivered.Submission);
                Assert.Contains(SharedStrings.RecordFeedbackSending, texts);
                Assert.Equal(FeedbackUploadState.Idle, coordinator.State);
                Assert.Null(coordinator.StatusText);
                Assert.Equal(0, coordinator.Progress);

                finished = new TaskCompletionSource<FeedbackUploadFinishedEventArgs>();
                coordinator.Start(submission);
                // Cancel straight after Start ends that send as Cancelled.
                coordinator.Cancel();
                Assert.Equal(FeedbackUploadFinish.Cancelled, (await finished.Task).Finish);
                Assert.Equal(FeedbackUploadState.Idle, coordinator.State);

                finished = new TaskCompletionSource<FeedbackUploadFinishedEventArgs>();
                // The hook makes the next send fail with the message checked below.
                FeedbackTestHooks.FailSending = true;
                coordinator.Start(submission);
                var failed = await finished.Task;
                Assert.Equal(FeedbackUploadFinish.Failed, failed.Finish);
                Assert.Equal("Simulated upload failure.", failed.Error);
                Assert.Equal(FeedbackUploadState.Failed, coordinator.State);

                finished = new TaskCompletionSource<FeedbackUploadFinishedEventArgs>();
                coordinator.Retry();
                Assert.Equal(FeedbackUploadFinish.Delivered, (await finished.Task).Finish);
                Assert.Equal(FeedbackUploadState.Idle, coordinator.State);
            });
        }
    }
}
