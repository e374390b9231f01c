/*
 * Checks FeedbackFileSweeper given a root, a seven-day age limit and a time to measure against. It
 * should delete old recordings and old files under packaging and remove the folders they left
 * empty, while keeping recent files and files of other kinds.
 */
using System;
using System.IO;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class SweeperTests
    {
        [Fact]
        public void SweepRemovesOldRecordingsOldPackagingFilesAndTheFoldersTheyEmptied()
        {
            string root = Directory.CreateTempSubdirectory("sweep").FullName;
            // Ages are measured against this passed time, 30 days ahead, not the clock. Old files
            // are dated 8 days before it, past the 7-day limit, and new ones 1 day before.
            var now = DateTimeOffset.UtcNow.AddDays(30);
            string Write(string name, bool old)
            {
                string path = Path.Combine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
                File.SetLastWriteTimeUtc(path, old ? now.AddDays(-8).UtcDateTime : now.AddDays(-1).UtcDateTime);
                return path;
            }

            string oldRecording = Write("old.mp4", old: true);
            string newRecording = Write("new.mp4", old: false);
            string otherFile = Write("notes.txt", old: true);
            string oldPackaged = Write("packaging/a/clip.txt", old: true);
            string oldNested = Write("packaging/b/deep/clip.txt", old: true);
            string newPackaged = Write("packaging/b/clip.txt", old: false);

            int deleted = new FeedbackFileSweeper(root, TimeSpan.FromDays(7), new Host()).Sweep(now);

            // The three deleted are old.mp4 and the two old packaging clips. notes.txt is old but
            // kept, and packaging/b stays because it still holds a recent file.
            Assert.Equal(3, deleted);
            Assert.False(File.Exists(oldRecording));
            Assert.False(File.Exists(oldNested));
            Assert.False(Directory.Exists(Path.GetDirectoryName(oldPackaged)));
            Assert.True(File.Exists(newRecording));
            Assert.True(File.Exists(otherFile));
            Assert.True(File.Exists(newPackaged));
        }
    }
}
