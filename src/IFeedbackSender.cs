using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Delivers built feedback to its destination.
    /// </summary>
    public interface IFeedbackSender
    {
        /// <summary>Gets the folder the feedback is sent to.</summary>
        string Folder { get; }

        /// <summary>
        /// Sends the files of a feedback.
        /// </summary>
        /// <param name="files">The files to send.</param>
        /// <param name="progress">Reports the portion delivered, from 0 to 1.</param>
        /// <param name="token">Cancels the sending.</param>
        /// <returns>The outcome of the attempt.</returns>
        Task<FeedbackUploadResult> SendAsync(
            IReadOnlyList<FeedbackFile> files,
            IProgress<double> progress,
            CancellationToken token);

        /// <summary>Sends the feedback of the last attempt again.</summary>
        Task<FeedbackUploadResult> RetryAsync(IProgress<double> progress, CancellationToken token);
    }
}
