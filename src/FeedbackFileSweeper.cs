/*
 * Deletes old feedback files and empty session folders under one folder: top-level recordings and
 * everything beneath the packaging subfolder. Sweep first deletes files whose last write is older
 * than maxAge, then removes empty packaging subfolders whose creation time is past the same
 * cutoff. Each filesystem failure is swallowed or logged per item, so one bad path never stops the
 * rest. SweepInBackground runs the same sweep once after a fixed delay without the caller waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Feedback;

// Removes stale recordings and packaging leftovers from the feedback folder.
public class FeedbackFileSweeper
{
    // How long after startup the background sweep waits before it runs.
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(30);

    private readonly string folder;
    /// <summary>
    /// Compared strictly: with maxAge of one day, a file written 25 hours before now is deleted and
    /// one written exactly 24 hours before is kept.
    /// </summary>
    private readonly TimeSpan maxAge;
    private readonly ILogger logger;

    public FeedbackFileSweeper(string folder, TimeSpan maxAge, ILogger logger)
    {
        this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
        this.maxAge = maxAge;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns at once; the delayed task is handed to Forget together with the logger rather than
    /// awaited.
    /// </summary>
    public virtual void SweepInBackground() =>
        SweepAfterStartupAsync().Forget(logger);

    private async Task SweepAfterStartupAsync()
    {
        await Task.Delay(StartupGrace).ConfigureAwait(false);

        Sweep(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The count covers deleted files only; removed folders are not counted. The clock comes in as
    /// a parameter, so the cutoff is measured against the caller's value of now.
    /// </summary>
    public virtual int Sweep(DateTimeOffset now)
    {
        var deleted = 0;

        // Recordings in the folder itself, and every file under packaging/.
        foreach (var file in Enumerate())
        {
            if (IsOlderThanMaxAge(file, now))
            {
                deleted += TryDelete(file) ? 1 : 0;
            }
        }

        // Runs after the file pass, so session folders emptied by this call can be removed in the
        // same call.
        RemoveEmptyPackagingFolders(now);

        return deleted;
    }

    // A session folder with nothing left in it is removed once it is older than the cutoff.
    // Its age is its creation time.
    private void RemoveEmptyPackagingFolders(DateTimeOffset now)
    {
        // Only direct children of packaging are checked; a child that still holds an empty
        // subfolder counts as non-empty and stays.
        foreach (var directory in Directories(Path.Combine(folder, FeedbackFolders.PackagingFolderName)))
        {
            try
            {
                // Directory.Delete is non-recursive, so anything created after the emptiness check
                // makes it throw, which is caught and logged below.
                if (WasCreatedBeforeMaxAge(directory, now) && !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (IOException exception)
            {
                LogUndeleted(directory, exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                LogUndeleted(directory, exception);
            }
        }
    }

    /// <summary>
    /// A missing or unreadable packaging folder yields no directories instead of an exception.
    /// </summary>
    private static IEnumerable<string> Directories(string directory)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.GetDirectories(directory)
                : Array.Empty<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private IEnumerable<string> Enumerate()
    {
        // Only top-level .mp4 files in the root are candidates, but under packaging every file at
        // any depth is.
        return Enumerate(folder, "*.mp4", SearchOption.TopDirectoryOnly)
            .Concat(Enumerate(Path.Combine(folder, FeedbackFolders.PackagingFolderName), "*", SearchOption.AllDirectories));
    }

    private static IEnumerable<string> Enumerate(string directory, string pattern, SearchOption option)
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.GetFiles(directory, pattern, option)
                : Array.Empty<string>();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private bool WasCreatedBeforeMaxAge(string directory, DateTimeOffset now)
    {
        try
        {
            // Times are pinned to a zero offset so the subtraction compares UTC against the UTC
            // now passed in.
            return now - new DateTimeOffset(new DirectoryInfo(directory).CreationTimeUtc, TimeSpan.Zero) > maxAge;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool IsOlderThanMaxAge(string file, DateTimeOffset now)
    {
        try
        {
            var lastWrite = new DateTimeOffset(new FileInfo(file).LastWriteTimeUtc, TimeSpan.Zero);

            return now - lastWrite > maxAge;
        }
        catch (IOException)
        {
            // Gone already, or locked by something this cannot see. Nothing to do
            // either way, and one file must not stop the rest being swept.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so a file removed between listing and
            // here still counts as deleted.
            File.Delete(path);

            return true;
        }
        catch (IOException exception)
        {
            LogUndeleted(path, exception);

            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            LogUndeleted(path, exception);

            return false;
        }
    }

    private void LogUndeleted(string path, Exception exception)
    {
        // Failures are logged as warnings and the sweep carries on with the next path.
        logger.LogWarn("Feedback sweep could not delete " + path + ".", exception);
    }
}
