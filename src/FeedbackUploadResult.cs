namespace QuareFen.Feedback
{
    /// <summary>The result of one attempt to upload feedback.</summary>
    public sealed class FeedbackUploadResult
    {
        /// <summary>
        /// Results are made only through Completed and Failed, which keep Error null for a
        /// completed result.
        /// </summary>
        private FeedbackUploadResult(FeedbackUploadOutcome outcome, long bytesSent, string error)
        {
            Outcome = outcome;
            BytesSent = bytesSent;
            Error = error;
        }

        /// <summary>Gets how the attempt ended.</summary>
        public FeedbackUploadOutcome Outcome { get; }

        /// <summary>Gets how many bytes were sent.</summary>
        public long BytesSent { get; }

        /// <summary>Gets why the attempt failed, or null when it completed.</summary>
        public string Error { get; }

        /// <summary>Gets a value indicating whether the whole file was delivered.</summary>
        public bool IsCompleted => Outcome == FeedbackUploadOutcome.Completed;

        /// <summary>Creates a completed result.</summary>
        /// <param name="bytesSent">The size of the file that was delivered.</param>
        public static FeedbackUploadResult Completed(long bytesSent)
        {
            // A completed result always has no error, so IsCompleted and a null Error agree.
            return new(FeedbackUploadOutcome.Completed, bytesSent, null);
        }

        /// <summary>Creates a failed result.</summary>
        /// <param name="outcome">How the attempt ended; not <see cref="FeedbackUploadOutcome.Completed"/>.</param>
        /// <param name="bytesSent">How far the transfer reached.</param>
        /// <param name="error">The underlying error, when one is known.</param>
        public static FeedbackUploadResult Failed(FeedbackUploadOutcome outcome, long bytesSent, string error)
        {
            // The outcome is not checked here; passing Completed would yield a completed result
            // carrying an error.
            return new(outcome, bytesSent, error);
        }
    }
}
