namespace QuareFen.Feedback
{
    /// <summary>How an attempt to deliver feedback to its destination ended.</summary>
    public enum FeedbackUploadOutcome
    {
        /// <summary>The whole file was delivered.</summary>
        Completed,

        /// <summary>The destination no longer accepts chunks for this session.</summary>
        SessionExpired,

        /// <summary>The attempt failed in a way that may pass when tried again.</summary>
        Transient,

        /// <summary>The destination refused the feedback.</summary>
        Rejected,
    }
}
