using System;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;
using Resources = QuareFen.Localization.Resources;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Sends feedback on its own, so that the window in which the recording was made can close as
    /// soon as the feedback is confirmed.
    /// </summary>
    /// <remarks>
    /// The coordinator stands between that window and the <see cref="IFeedbackSubmissionService"/>
    /// which packages and uploads it. All of its members are used from the thread that created it.
    /// </remarks>
    public class FeedbackUploadCoordinator : IFeedbackUploadCoordinator
    {
        private readonly Func<IFeedbackSubmissionService> submissionFactory;
        private readonly ILogger logger;
        private readonly int ownerThreadId;

        private IFeedbackSubmissionService submission;
        private CancellationTokenSource sending;
        private FeedbackSubmission current;
        private double progress;

        /// <summary>
        /// Creates a coordinator.
        /// </summary>
        /// <param name="submissionFactory">Supplies the service that packages and uploads feedback;
        /// it is called at the first attempt rather than here.</param>
        /// <param name="logger">The host's logger.</param>
        /// <exception cref="ArgumentNullException">An argument is null.</exception>
        public FeedbackUploadCoordinator(Func<IFeedbackSubmissionService> submissionFactory, ILogger logger)
        {
            this.submissionFactory = submissionFactory ?? throw new ArgumentNullException(nameof(submissionFactory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The creating thread is remembered, so that every public member and the settling of
            // an attempt can be checked against it.
            ownerThreadId = Environment.CurrentManagedThreadId;
        }

        /// <inheritdoc />
        public event EventHandler<FeedbackUploadFinishedEventArgs> Finished;

        /// <inheritdoc />
        public event EventHandler<double> ProgressChanged;

        /// <inheritdoc />
        public FeedbackUploadState State { get; private set; }

        /// <inheritdoc />
        public double Progress
        {
            get => progress;
            private set
            {
                // Changes smaller than 0.0001 are dropped, so ProgressChanged is not raised for
                // steps too small to show.
                if (Math.Abs(progress - value) < 0.0001) return;
                progress = value;
                ProgressChanged?.Invoke(this, value);
            }
        }

        /// <inheritdoc />
        public string StatusText { get; private set; }

        /// <inheritdoc />
        public bool IsSending => State == FeedbackUploadState.Sending;

        /// <inheritdoc />
        public bool Start(FeedbackSubmission request)
        {
            VerifyAccess();
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Only one attempt runs at a time; a second start while sending is refused rather than
            // queued.
            if (IsSending)
            {
                return false;
            }

            current = request;
            // The attempt runs without being awaited; its exceptions go to the logger through
            // Forget.
            SendAsync(resend: false).Forget(logger);
            return true;
        }

        /// <inheritdoc />
        public void Retry()
        {
            VerifyAccess();
            // Retry does nothing unless the last attempt failed and its feedback was kept.
            if (State != FeedbackUploadState.Failed || current == null)
            {
                return;
            }

            SendAsync(resend: true).Forget(logger);
        }

        /// <inheritdoc />
        public void Cancel()
        {
            VerifyAccess();
            sending?.Cancel();
        }

        private async Task SendAsync(bool resend)
        {
            string error = null;
            FeedbackUploadFinish finish;
            using (var cancellationSource = new CancellationTokenSource())
            {
                // The source is published before the first await, so that Cancel can reach this
                // attempt at once.
                sending = cancellationSource;
                try
                {
                    State = FeedbackUploadState.Sending;
                    Progress = 0;
                    StatusText = Resources.SharedStrings.RecordFeedbackSending;

                    // Progress raises its callback on the context captured here, so text and
                    // fraction are set on the owner's thread; a step posted before the attempt
                    // settled but arriving after it is dropped.
                    var reporter = new Progress<FeedbackProgress>(step =>
                    {
                        if (!ReferenceEquals(sending, cancellationSource)) return;
                        StatusText = step.Text;
                        Progress = step.Fraction;
                    });

                    try
                    {
                        // The service is created inside the attempt, so that a failure to create
                        // it settles the attempt as failed.
                        var service = Submission();
                        var result = resend
                            ? await service.RetryAsync(reporter, cancellationSource.Token)
                            : await service.SubmitAsync(current, reporter, cancellationSource.Token);

                        // A result that did not complete counts as failed, and its error is passed
                        // on to the Finished event.
                        finish = result.IsCompleted
                            ? FeedbackUploadFinish.Delivered
                            : FeedbackUploadFinish.Failed;
                        error = result.IsCompleted ? null : result.Error;
                    }
                    catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
                    {
                        finish = FeedbackUploadFinish.Cancelled;
                    }
                    catch (Exception e)
                    {
                        finish = FeedbackUploadFinish.Failed;
                        error = e.Message;
                    }
                }
                finally
                {
                    // The field is cleared only if no later attempt has already replaced it.
                    if (ReferenceEquals(sending, cancellationSource))
                    {
                        sending = null;
                    }
                }
            }

            // Settle runs after the source is disposed, so handlers of Finished may start a new
            // attempt at once.
            Settle(finish, error);
        }

        private void Settle(FeedbackUploadFinish finish, string error)
        {
            VerifyAccess();

            // Both delivered and cancelled attempts return to idle; only failure keeps the failed
            // state.
            State = finish == FeedbackUploadFinish.Failed ? FeedbackUploadState.Failed : FeedbackUploadState.Idle;
            Progress = 0;
            StatusText = null;

            // The feedback is captured before it may be cleared, so the event still carries what
            // the attempt was for.
            var request = current;

            // Feedback that failed is kept, so that it can be retried.
            if (finish != FeedbackUploadFinish.Failed)
            {
                current = null;
            }

            Finished?.Invoke(this, new FeedbackUploadFinishedEventArgs(finish, error, request));
        }

        private IFeedbackSubmissionService Submission()
        {
            // The factory is called at most once once it returns a service; a failed call is tried
            // again on the next attempt.
            return submission ??= submissionFactory();
        }

        private void VerifyAccess()
        {
            if (ownerThreadId != Environment.CurrentManagedThreadId)
            {
                throw new InvalidOperationException(
                    "The calling thread cannot access this object because a different thread owns it.");
            }
        }
    }
}
