using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>Combines a recording with the sender's data and the current document into the files of one feedback.</summary>
    public interface IFeedbackPackageBuilder
    {
        /// <summary>
        /// Builds the files of a feedback from a recording and the sender's data.
        /// </summary>
        /// <param name="videoPath">The recording.</param>
        /// <param name="documentPath">The current document, or null to attach none.</param>
        /// <param name="metadata">The sender's data.</param>
        /// <param name="targetFolder">The folder the files are built in.</param>
        /// <param name="token">Cancels the work.</param>
        Task<IReadOnlyList<FeedbackFile>> BuildAsync(
            string videoPath,
            string documentPath,
            FeedbackMetadata metadata,
            string targetFolder,
            CancellationToken token);
    }
}
