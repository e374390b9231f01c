/*
 * Checks that a root path is given and derives the packaging subfolder beneath it, naming the
 * recording extension and folder name the sweeper also matches.
 */
using System;
using System.IO;

namespace QuareFen.Feedback;

// Where a feedback session's files live.
public sealed class FeedbackFolders
{
    public const string RecordingExtension = ".mp4";
    public const string PackagingFolderName = "packaging";

    public FeedbackFolders(string root)
    {
        // Empty or whitespace roots are rejected too, with the same ArgumentNullException.
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentNullException(nameof(root));
        }

        Root = root;
    }

    public string Root { get; }

    public string Packaging => Path.Combine(Root, PackagingFolderName);
}
