using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Packages and uploads a recorded feedback on behalf of a request to record one, and keeps it
    /// available to retry when an attempt fails.
    /// </summary>
    /// <remarks>
    /// Progress is reported in steps, each carrying its own text and its own fraction.
    /// </remarks>
    public interface IFeedbackSubmissionService
    {
        /// <summary>Gets a value indicating whether the document can currently be attached.</summary>
        bool CanIncludeDocument { get; }

        /// <summary>Gets the name of the attachable document, when there is one.</summary>
        string DocumentName { get; }

        /// <summary>
        /// Takes the document held by the given view-model, to be included in the next submission.
        /// </summary>
        void UseDocumentFrom(object windowDataContext);

        /// <summary>
        /// Copies the attachable document next to the given recording.
        /// </summary>
        /// <returns>The path of the copy.</returns>
        Task<string> CreateDocumentCopyAsync(string videoPath, CancellationToken token);

        /// <summary>
        /// Packages the given recording with the report's metadata and the attached document, and
        /// uploads the result.
        /// </summary>
        Task<FeedbackUploadResult> SubmitAsync(
            FeedbackSubmission submission,
            IProgress<FeedbackProgress> progress,
            CancellationToken token);

        /// <summary>
        /// Sends again the feedback of the most recent submission that was not delivered.
        /// </summary>
        Task<FeedbackUploadResult> RetryAsync(IProgress<FeedbackProgress> progress, CancellationToken token);
    }
}
