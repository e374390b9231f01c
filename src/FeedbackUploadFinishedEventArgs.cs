namespace QuareFen.Feedback
{
    /// <summary>
    /// The outcome of one attempt to send feedback, delivered when the sending has stopped.
    /// </summary>
    public sealed class FeedbackUploadFinishedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Creates the data for a finished attempt.
        /// </summary>
        /// <param name="finish">How the attempt ended.</param>
        /// <param name="error">Why it failed, or null when it did not.</param>
        /// <param name="submission">What the attempt was for.</param>
        public FeedbackUploadFinishedEventArgs(
            FeedbackUploadFinish finish,
            string error,
            FeedbackSubmission submission)
        {
            // Error is expected to be null unless the attempt failed, as the coordinator passes
            // it.
            Finish = finish;
            Error = error;
            Submission = submission;
        }

        /// <summary>Gets how the attempt ended.</summary>
        public FeedbackUploadFinish Finish { get; }

        /// <summary>Gets why the attempt failed, or null when it did not.</summary>
        public string Error { get; }

        /// <summary>Gets what the attempt was for.</summary>
        public FeedbackSubmission Submission { get; }
    }
}
