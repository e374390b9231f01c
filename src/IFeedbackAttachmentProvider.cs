using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Offers the open document of the application that started feedback to a request, and copies
    /// it next to a recording.
    /// </summary>
    /// <remarks>
    /// The document is read from the view-model the host supplies as the window's DataContext.
    /// </remarks>
    public interface IFeedbackAttachmentProvider
    {
        /// <summary>Takes the document held by the given view-model, to be offered to the request.</summary>
        void UseDocumentFrom(object windowDataContext);

        /// <summary>Gets a value indicating whether there is a document to offer.</summary>
        bool HasDocument { get; }

        /// <summary>Gets the display name of the document, when there is one.</summary>
        string DocumentName { get; }

        /// <summary>
        /// Writes a copy of the document into the given folder and gets its path.
        /// </summary>
        /// <param name="targetFolder">The folder to write into.</param>
        /// <param name="progress">Reports what is being done.</param>
        /// <param name="token">Cancels the copy.</param>
        Task<string> CreateCopyAsync(string targetFolder, IProgress<string> progress, CancellationToken token);
    }
}
