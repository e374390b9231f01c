using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Writes the description into the target folder and lists it with the recording and the
    /// document, if any, ready to be sent.
    /// </summary>
    public class FeedbackPackageBuilder : IFeedbackPackageBuilder
    {
        /// <summary>The name the recording is given inside the package.</summary>
        public const string RecordingFileName = "recording.mp4";

        /// <summary>The name the description is given inside the package.</summary>
        public const string MetadataFileName = "feedback.txt";

        /// <inheritdoc />
        public async Task<IReadOnlyList<FeedbackFile>> BuildAsync(string videoPath, string documentPath, FeedbackMetadata metadata, string targetFolder, CancellationToken token)
        {
            // The recording is the one required part; without it nothing is written to the target
            // folder.
            if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
            {
                throw new FileNotFoundException("The recording to send was not found.", videoPath);
            }

            if (metadata == null)
            {
                throw new ArgumentNullException("metadata");
            }

            Directory.CreateDirectory(targetFolder);

            // The description is named after the recording on disk, e.g. clip42.mp4 gives
            // clip42.txt, and only takes the fixed name feedback.txt inside the package.
            string metadataPath = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(videoPath) + ".txt");
            token.ThrowIfCancellationRequested();
            await File.WriteAllTextAsync(metadataPath, metadata.ToText(), token).ConfigureAwait(false);

            List<FeedbackFile> files = new List<FeedbackFile>
            {
                new FeedbackFile(videoPath, RecordingFileName),
                new FeedbackFile(metadataPath, MetadataFileName)
            };

            // A document that vanished since it was copied is left out silently rather than
            // failing the package.
            if (!string.IsNullOrEmpty(documentPath) && File.Exists(documentPath))
            {
                // The document keeps its own file name, unless it is named recording.mp4 or
                // feedback.txt: it would share an object name with those, so it takes a prefix.
                string documentName = Path.GetFileName(documentPath);
                files.Add(new FeedbackFile(documentPath, documentName == RecordingFileName || documentName == MetadataFileName ? "document-" + documentName : documentName));
            }

            return files;
        }
    }
}
