using System;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Sends feedback on its own, apart from the window in which the recording was made, so that
    /// that window can close as soon as the feedback is confirmed.
    /// </summary>
    public interface IFeedbackUploadCoordinator
    {
        /// <summary>Gets what the sending of feedback is doing.</summary>
        FeedbackUploadState State { get; }

        /// <summary>Gets the progress of the current attempt, from 0 to 1.</summary>
        double Progress { get; }

        /// <summary>Gets what the send is doing now, or null when nothing is in progress.</summary>
        string StatusText { get; }

        /// <summary>Gets a value indicating whether feedback is being sent.</summary>
        bool IsSending { get; }

        /// <summary>Raised when the progress changes.</summary>
        event EventHandler<double> ProgressChanged;

        /// <summary>Raised when an attempt to send feedback has stopped, whether or not it delivered.</summary>
        event EventHandler<FeedbackUploadFinishedEventArgs> Finished;

        /// <summary>
        /// Starts sending the given feedback.
        /// </summary>
        /// <returns>True when sending has started; false when feedback was already being sent.</returns>
        bool Start(FeedbackSubmission submission);

        /// <summary>Sends again the feedback of an attempt that failed.</summary>
        void Retry();

        /// <summary>Stops the sending in progress.</summary>
        void Cancel();
    }
}
