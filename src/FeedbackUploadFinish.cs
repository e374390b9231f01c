namespace QuareFen.Feedback
{
    /// <summary>How an attempt to send feedback ended.</summary>
    public enum FeedbackUploadFinish
    {
        /// <summary>The feedback was delivered; there is nothing more to do for it.</summary>
        Delivered,

        /// <summary>The tester stopped the transfer; the feedback is not delivered.</summary>
        Cancelled,

        /// <summary>The transfer stopped before the feedback was delivered.</summary>
        Failed,
    }
}
