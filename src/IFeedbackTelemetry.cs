using System;

namespace QuareFen.Feedback
{
    /// <summary>Receives the failures and deliveries of the feedback flow, so that they can be reported externally.</summary>
    public interface IFeedbackTelemetry
    {
        /// <summary>Reports a recording that failed.</summary>
        /// <param name="error">Why it failed.</param>
        void RecordingFailed(string error);

        /// <summary>Reports an exception raised while the files of a feedback were being built.</summary>
        /// <param name="exception">The exception.</param>
        /// <param name="includedDocument">Whether the document was included.</param>
        void PackagingFailed(Exception exception, bool includedDocument);

        /// <summary>
        /// Reports feedback that was not delivered.
        /// </summary>
        /// <param name="outcome">How the attempt ended.</param>
        /// <param name="objectName">The name the feedback was sent under.</param>
        /// <param name="error">Why it failed, when known.</param>
        /// <param name="attempts">How many attempts were made.</param>
        void UploadFailed(FeedbackUploadOutcome outcome, string objectName, string error, int attempts);

        /// <summary>Reports an exception raised while feedback was being sent.</summary>
        /// <param name="exception">The exception.</param>
        void SubmissionFailed(Exception exception);

        /// <summary>Reports feedback that was delivered.</summary>
        /// <param name="objectName">The name the feedback was sent under.</param>
        /// <param name="bytes">The size of the delivered file in bytes.</param>
        /// <param name="includedDocument">Whether the document was included.</param>
        void Submitted(string objectName, long bytes, bool includedDocument);
    }
}
