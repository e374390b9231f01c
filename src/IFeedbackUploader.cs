using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Uploads a feedback file from this device to a resumable upload session.
    /// </summary>
    public interface IFeedbackUploader
    {
        /// <summary>
        /// Sends the file over the session.
        /// </summary>
        /// <param name="sessionUri">The address of the upload session.</param>
        /// <param name="filePath">The file to send.</param>
        /// <param name="resuming">True when this session has been sent to before.</param>
        /// <returns>How the attempt ended.</returns>
        /// <param name="bytesSent">Reports the running total of sent bytes.</param>
        Task<FeedbackUploadResult> UploadAsync(string sessionUri, string filePath, bool resuming, IProgress<long> bytesSent, CancellationToken token);
    }
}
