namespace QuareFen.Feedback
{
    /// <summary>
    /// Names the places from which the "record feedback" flow starts.
    /// </summary>
    /// <remarks>
    /// A hosting application passes one of these when it opens the flow, so that starts from
    /// different places can be told apart.
    /// </remarks>
    public static class FeedbackEntryPoints
    {
        /// <summary>The menu item that opens the flow.</summary>
        public const string SendFeedbackMenu = "send-feedback-menu";

        /// <summary>The control that opens the flow in response to a thumbs-down.</summary>
        public const string ThumbsDown = "thumbs-down";

        /// <summary>The control that opens the flow from its floating entry point.</summary>
        public const string FloatingButton = "floating-button";
    }
}
