using System;

namespace QuareFen.Feedback
{
    /// <summary>
    /// What the person chose to include, handed over when the recording is finished.
    /// </summary>
    public sealed record FeedbackSubmission(
        string VideoPath,
        TimeSpan Duration,
        string EntryPoint,
        bool IncludeDocument,
        string ReplyToEmail,
        object DocumentSource,
        string DocumentPath = null);
}
