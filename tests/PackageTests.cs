/*
 * Checks the package builder and the feedback description it writes: which files a package lists,
 * where each file comes from, and the text lines a description holds when no document, version,
 * account or reply address is known.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class PackageTests
    {
        [Fact]
        public async Task ThePackageListsTheRecordingTheDescriptionAndTheDocument()
        {
            var (root, video, document) = StandIn.Recording(10);
            var metadata = new FeedbackMetadata { CreatedUtc = new DateTimeOffset(2024, 3, 1, 14, 5, 9, TimeSpan.Zero), Product = "Tests", RecordingDuration = TimeSpan.FromSeconds(65), DocumentFileName = "plan.docx" };
            // The description is written beside this target with a .txt extension, here clip.txt
            // in the packaging folder.
            string target = Path.Combine(root, "packaging", "clip");

            var files = await new FeedbackPackageBuilder().BuildAsync(video, document, metadata, target, CancellationToken.None);

            Assert.Equal(new[] { "recording.mp4", "feedback.txt", "plan.docx" }, files.Select(f => f.Name));
            // The recording and the document are listed from their own paths; only the description
            // lives under the target.
            Assert.Equal(new[] { video, Path.Combine(target, "clip.txt"), document }, files.Select(f => f.LocalPath));
            Assert.Equal(metadata.ToText(), File.ReadAllText(files[1].LocalPath));

            // A document path that does not exist is left out, giving two files, while a missing
            // recording throws.
            var withoutDocument = await new FeedbackPackageBuilder().BuildAsync(video, Path.Combine(root, "gone.docx"), metadata, target, CancellationToken.None);
            Assert.Equal(2, withoutDocument.Count);
            await Assert.ThrowsAsync<FileNotFoundException>(() => new FeedbackPackageBuilder().BuildAsync(Path.Combine(root, "gone.mp4"), null, metadata, target, CancellationToken.None));
        }

        [Fact]
        public void TheDescriptionHasEveryLineAndSaysWhatIsAbsent()
        {
            var metadata = new FeedbackMetadata { CreatedUtc = new DateTimeOffset(2024, 3, 1, 14, 5, 9, TimeSpan.Zero), Product = "Tests", RecordingDuration = TimeSpan.FromSeconds(65) };

            string[] lines = metadata.ToText().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            // The split drops blank lines, so the eleven counts only lines with text.
            Assert.Equal(11, lines.Length);
            Assert.Contains("Created (UTC): 2024-03-01 14:05:09Z", lines);
            Assert.Contains("Product: Tests", lines);
            Assert.Contains("App version: (unknown)", lines);
            Assert.Contains("Account: (not signed in)", lines);
            Assert.Contains("Reply to: (not given)", lines);
            Assert.Contains("Document: (not included)", lines);
            // Sixty-five seconds shows as minutes and seconds, 01:05.
            Assert.Contains("Recording length: 01:05", lines);
        }
    }
}
