namespace QuareFen.Feedback
{
    /// <summary>What the sending of feedback is doing.</summary>
    public enum FeedbackUploadState
    {
        /// <summary>Nothing is being sent.</summary>
        Idle,

        /// <summary>Feedback is being packaged and uploaded.</summary>
        Sending,

        /// <summary>The last attempt failed; the feedback is kept for another try.</summary>
        Failed
    }
}
