using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Declares a resumable upload session for one object, which a feedback uploader then sends the
    /// file to.
    /// </summary>
    public interface IUploadSessionProvider
    {
        /// <summary>
        /// Declares a session for an object the destination will create under the given name.
        /// </summary>
        /// <param name="objectName">The object to create, with any directory it is placed under.</param>
        /// <param name="token">Cancels the declaration.</param>
        /// <returns>The address of the session, or null when no session could be started.</returns>
        Task<string> CreateSessionAsync(string objectName, CancellationToken token);
    }
}
